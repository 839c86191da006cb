/*
 * Addon mods describe themselves with an AddonDefinition and register it with a catalog. The
 * catalog keeps one entry per ID and returns a handle. Through that handle an addon posts notices,
 * opens its page or attaches note providers for topics. Every handle call runs through delegates
 * given to the catalog at construction, and each add or remove bumps a revision counter. When a
 * definition has a verified owner assembly, its view and provider delegates must be declared in
 * that assembly. Shared GUI styles, a resend gate and combat event records sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Welvavia.REPO.Core
{
 public sealed class AddonDefinition
 {
  /// <summary>
  /// The fixed name and description are cleaned once in the constructor. A provider, when set,
  /// overrides them each time they are read.
  /// </summary>
  readonly string name; readonly string description; Func<string> nameProvider,descriptionProvider;
  /// <summary>
  /// Null turns the ownership check off; otherwise providers and home views must be declared in a
  /// type from this assembly.
  /// </summary>
  internal System.Reflection.Assembly VerifiedOwner;
  public string Id{get;} public string Name=>Display(nameProvider,name,60); public string Version{get;}
  public string Description=>Display(descriptionProvider,description,400);
  public Func<string> NameProvider{get=>nameProvider; set{CheckProvider(value);nameProvider=value;}}
  public Func<string> DescriptionProvider{get=>descriptionProvider; set{CheckProvider(value);descriptionProvider=value;}}
  void CheckProvider(Func<string> value){if(VerifiedOwner!=null && value!=null && value.Method.DeclaringType?.Assembly!=VerifiedOwner)throw new InvalidOperationException(CoreText.Get("api.provider"));}
  /// <summary>
  /// Provider output is cleaned and capped. A blank result or any exception falls back to the
  /// stored text, so a failing provider never breaks display; for example, a provider returning "
  /// " shows the constructor name.
  /// </summary>
  static string Display(Func<string> provider,string fallback,int maximum){if(provider==null)return fallback; try{string v=Clean(provider(),maximum);return string.IsNullOrWhiteSpace(v)?fallback:v;}catch{return fallback;}}
  public int RequiredApiMajor{get;} Action<AddonUi> drawHome;
  internal Action<AddonUi> Draw{get;}
  /// <summary>
  /// Same ownership rule as the providers, reported with its own message key.
  /// </summary>
  public Action<AddonUi> DrawHome{get=>drawHome; set{if(VerifiedOwner!=null && value!=null && value.Method.DeclaringType?.Assembly!=VerifiedOwner)throw new InvalidOperationException(CoreText.Get("api.view"));drawHome=value;}}
  public AddonDefinition(string id,string name,string version,string description,Action<AddonUi> draw,int requiredApiMajor=1){
   // IDs must be 1 to 120 characters of letters, digits, '.', '_' or '-': "my.addon_v2" passes,
   // while "my addon" fails on the space.
   if(string.IsNullOrWhiteSpace(id)||id.Length>120||id.Any(c=>!char.IsLetterOrDigit(c)&&c!='.'&&c!='_'&&c!='-'))throw new ArgumentException("Use a stable plugin GUID as the addon ID.","id");
   if(string.IsNullOrWhiteSpace(name))throw new ArgumentException("Addon name is required.","name");
   // Null version or description becomes empty through Clean. The name is checked for blankness
   // before cleaning, and draw is the only delegate required here.
   Id=id;this.name=Clean(name,60);Version=Clean(version,30);this.description=Clean(description,400);Draw=draw??throw new ArgumentNullException(nameof(draw));RequiredApiMajor=requiredApiMajor;}
  /// <summary>
  /// Drops control characters first, then keeps the first maximum characters; null becomes empty.
  /// For example, "Hi\nthere" with maximum 4 gives "Hith".
  /// </summary>
  internal static string Clean(string text,int maximum)=>new string((text??"").Where(c=>!char.IsControl(c)).Take(maximum).ToArray());
 }
 public sealed class AddonHandle:IDisposable
 {
  /// <summary>
  /// Each delegate is a catalog closure bound to this addon's ID, so the handle itself holds no
  /// catalog state.
  /// </summary>
  readonly Action remove;readonly Action<string,float> notify;readonly Action open;readonly Action<string,Func<string,string>> provider;public string Id{get;}public bool IsDisposed{get;private set;}
  internal AddonHandle(string id,Action remove,Action<string,float> notify,Action open,Action<string,Func<string,string>> provider){Id=id;this.remove=remove;this.notify=notify;this.open=open;this.provider=provider;}
  /// <summary>
  /// Every member except Dispose throws once the handle is disposed.
  /// </summary>
  void Check(){if(IsDisposed)throw new ObjectDisposedException(Id);}
  public void Notify(string message,float seconds=8f){Check();notify(message,seconds);}
  public void OpenPage(){Check();open();}
  public void SetContextProvider(string topic,Func<string,string> getNote){Check();provider(topic,getNote);}
  /// <summary>
  /// Repeat calls do nothing. IsDisposed is set only after remove returns, so if remove throws, the
  /// handle stays live.
  /// </summary>
  public void Dispose(){if(IsDisposed)return;remove();IsDisposed=true;}
 }
 internal sealed class AddonEntry
 {
  /// <summary>
  /// A topic maps to one provider, and setting the same topic again replaces it.
  /// </summary>
  internal readonly AddonDefinition Definition;internal AddonHandle Handle;internal string Fault="";internal readonly Dictionary<string,Func<string,string>> Providers=new Dictionary<string,Func<string,string>>();
  internal AddonEntry(AddonDefinition definition){Definition=definition;}
 }
 sealed class AddonCatalog
 {
  /// <summary>
  /// Revision rises on each register and each effective removal, letting callers spot catalog
  /// changes.
  /// </summary>
  readonly Action<string,string,float> notify; readonly Action<string> open; readonly Action<string,Exception> error;readonly Action validateAccess;internal int Revision{get;private set;}
  /// <summary>
  /// IDs compare case-insensitively, so "A.b" and "a.B" count as one addon. providerErrors
  /// remembers "id:topic" pairs already reported.
  /// </summary>
  readonly Dictionary<string,AddonEntry> entries=new Dictionary<string,AddonEntry>(StringComparer.OrdinalIgnoreCase);readonly HashSet<string> providerErrors=new HashSet<string>();
  /// <summary>
  /// Without validateAccess, access checks are a no-op.
  /// </summary>
  internal AddonCatalog(Action<string,string,float>notify,Action<string>open,Action<string,Exception>error,Action validateAccess=null){this.notify=notify;this.open=open;this.error=error;this.validateAccess=validateAccess??(()=>{});}
  /// <summary>
  /// Builds a fresh array sorted by display name on every read, which may call name providers each
  /// time.
  /// </summary>
  internal AddonEntry[] Entries=>entries.Values.OrderBy(e=>e.Definition.Name,StringComparer.OrdinalIgnoreCase).ToArray();
  internal AddonEntry Find(string id)=>entries.TryGetValue(id,out AddonEntry e)?e:null;
  internal AddonHandle Register(AddonDefinition definition)
  {
   validateAccess();
   if(definition==null)throw new ArgumentNullException(nameof(definition));
   // Only API major version 1 is accepted.
   if(definition.RequiredApiMajor!=1)throw new NotSupportedException("NM Core API major version mismatch.");
   if(entries.ContainsKey(definition.Id))throw new InvalidOperationException("Addon already registered: "+definition.Id);
   var entry=new AddonEntry(definition);
   // Removal happens only if the stored entry is still this one, so a stale handle cannot drop a
   // later registration under the same ID. Notice time is clamped to 2–30 seconds and NaN becomes
   // 8 (0.5 gives 2, 90 gives 30). Messages are cut to 300 characters.
   entry.Handle=new AddonHandle(definition.Id,()=>{validateAccess();if(Find(definition.Id)==entry){entries.Remove(definition.Id);Revision++;}},(message,seconds)=>notify(definition.Id,AddonDefinition.Clean(message,300),float.IsNaN(seconds)?8f:Math.Max(2f,Math.Min(30f,seconds))),()=>open(definition.Id),(topic,provider)=>{validateAccess();if(string.IsNullOrWhiteSpace(topic)||topic.Length>120)throw new ArgumentException("A short, versioned topic ID is required.");if(provider==null)throw new ArgumentNullException(nameof(provider));if(definition.VerifiedOwner!=null&&provider.Method.DeclaringType?.Assembly!=definition.VerifiedOwner)throw new InvalidOperationException(CoreText.Get("api.provider"));entry.Providers[topic]=provider;});
   entries.Add(definition.Id,entry);Revision++;return entry.Handle;
  }
  internal string[] GetNotes(string topic,string key)
  {
   // Asks providers in display-name order, skips blank notes and caps each at 400 characters. An
   // exception is reported only the first time for each addon and topic, then skipped silently.
   var result=new List<string>();foreach(var entry in Entries)if(entry.Providers.TryGetValue(topic,out Func<string,string> provider))try{string note=provider(key);if(!string.IsNullOrWhiteSpace(note))result.Add(AddonDefinition.Clean(note,400));}catch(Exception ex){if(providerErrors.Add(entry.Definition.Id+":"+topic))error(entry.Definition.Id,ex);}
   return result.ToArray();
  }
  /// <summary>
  /// Loops over a snapshot array, so handles removing themselves do not disturb the dictionary
  /// being enumerated.
  /// </summary>
  internal void DisposeAll(){foreach(var entry in Entries)entry.Handle.Dispose();}
 }
 public sealed class AddonUi:IDisposable
 {
  /// <summary>
  /// Makes EnsureStyles build the styles once, until Dispose resets it.
  /// </summary>
  bool styled;
  public GUIStyle Body{get;private set;} public GUIStyle Small{get;private set;} public GUIStyle Heading{get;private set;} public GUIStyle Title{get;private set;}
  public GUIStyle Muted{get;private set;} public GUIStyle Notice{get;private set;} public GUIStyle Danger{get;private set;} public GUIStyle Good{get;private set;}
  public GUIStyle Panel{get;private set;} public GUIStyle Button{get;private set;} public GUIStyle Selected{get;private set;} public GUIStyle TextField{get;private set;} internal GUIStyle Window{get;private set;}
  /// <summary>
  /// Every generated texture is tracked so Dispose can destroy it.
  /// </summary>
  readonly List<Texture2D> textures=new List<Texture2D>();
  internal AddonUi(){}
  /// <summary>
  /// A 1x1 texture filled with one colour serves as a flat background. HideAndDontSave means it
  /// must be destroyed explicitly, which Dispose does.
  /// </summary>
  Texture2D Solid(Color color){var t=new Texture2D(1,1){hideFlags=HideFlags.HideAndDontSave};t.SetPixel(0,0,color);t.Apply();textures.Add(t);return t;}
  /// <summary>
  /// Rich text is off so addon strings render literally.
  /// </summary>
  static GUIStyle Label(int size,Color color,bool wrap=false,FontStyle weight=FontStyle.Normal)=>new GUIStyle(GUI.skin.label){fontSize=size,richText=false,wordWrap=wrap,fontStyle=weight,normal={textColor=color},padding=new RectOffset(3,3,3,3)};
  /// <summary>
  /// Reads GUI.skin, so it must run while GUI is drawing. Selected copies Button, keeping its hover
  /// look.
  /// </summary>
  internal void EnsureStyles(){if(styled)return; var text=new Color(.9f,.94f,.98f);Body=Label(15,text,true);Small=Label(12,new Color(.68f,.74f,.83f),true);Heading=Label(16,text,true,FontStyle.Bold);Title=Label(23,text,false,FontStyle.Bold);Muted=Label(14,new Color(.64f,.7f,.79f),true);Notice=Label(14,new Color(1,.76f,.36f),true);Danger=Label(14,new Color(1,.48f,.48f),true);Good=Label(14,new Color(.5f,.87f,.76f),true);Panel=new GUIStyle(GUI.skin.box){normal={background=Solid(new Color(.09f,.12f,.17f))},padding=new RectOffset(12,12,10,10),margin=new RectOffset(0,0,0,8),border=new RectOffset()};Window=new GUIStyle(Panel){normal={background=Solid(new Color(.045f,.065f,.1f,.99f))},padding=new RectOffset()};Button=new GUIStyle(GUI.skin.button){fontSize=14,richText=false,wordWrap=true,alignment=TextAnchor.MiddleLeft,padding=new RectOffset(12,12,9,9),margin=new RectOffset(0,6,2,4),normal={background=Solid(new Color(.15f,.2f,.28f)),textColor=text},hover={background=Solid(new Color(.2f,.29f,.39f)),textColor=Color.white}};Selected=new GUIStyle(Button){normal={background=Solid(new Color(.1f,.3f,.32f)),textColor=Color.white}};TextField=new GUIStyle(GUI.skin.textField){fontSize=16,richText=false,padding=new RectOffset(8,8,5,5)};styled=true;}
  /// <summary>
  /// After this, the style properties still point at destroyed textures until EnsureStyles rebuilds
  /// them.
  /// </summary>
  public void Dispose(){foreach(var t in textures)UnityEngine.Object.Destroy(t);textures.Clear();styled=false;}
 }
 public sealed class ChangeGate
 {
  object[] previous;float sent;
  /// <summary>
  /// Due when nothing was sent yet, when the clock went backwards, when keepalive has elapsed, or
  /// when the payload differs deeply. With a send at 10 and keepalive 5, the same payload is not
  /// due at 14 but is due at 15.
  /// </summary>
  public bool Due(object[] payload,float now,float keepalive)=>previous==null || now<sent || now-sent>=keepalive || !Same(previous,payload);
  /// <summary>
  /// Stores the array reference itself. Refilling the same array and passing it again would compare
  /// equal by reference, so pass a new array each time.
  /// </summary>
  public void Sent(object[] payload,float now){previous=payload;sent=now;}
  public void Clear(){previous=null;sent=0;}
  /// <summary>
  /// Compares nested arrays element by element and anything else with object.Equals. {1,{2}} equals
  /// {1,{2}}, but a boxed int 1 does not equal a boxed long 1.
  /// </summary>
  public static bool Same(object a,object b){if(ReferenceEquals(a,b))return true;if(a is object[] x && b is object[] y){if(x.Length!=y.Length)return false;for(int i=0;i<x.Length;i++)if(!Same(x[i],y[i]))return false;return true;}return Equals(a,b);}
 }
 public enum CombatEventKind{EnemyDeath,PlayerDeath,Joined,Left,Bounty}
 public sealed class CombatEvent
 {
  public CombatEventKind Kind{get;} public string Id{get;} public string Name{get;}
  public EnemyParent Enemy{get;} public EnemyHealth Health{get;} public int Reward{get;}
  internal CombatEvent(CombatEventKind kind,string id,string name,EnemyParent enemy=null,EnemyHealth health=null,int reward=0){Kind=kind;Id=id;Name=CombatText.Clean(name,"Unbekannt");Enemy=enemy;Health=health;Reward=reward;}
 }
}
