/*
 * Checks a DLL against a two-line sidecar file. The first line holds a base64 JSON claim and the
 * second an RSA signature over those JSON bytes, checked with the embedded public key using
 * SHA-256 and PKCS#1 padding. The signed claim must then name format 1 and carry the DLL's actual
 * SHA-256. VerifyAddon also ties the claim to the calling assembly's identity and to its single
 * BepInPlugin attribute.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace Welvavia.Security
{
 /// <summary>
 /// Sha256 holds lowercase hex with no separators; Mvid holds the module version GUID as text.
 /// </summary>
 [DataContract]sealed class NmClaim{[DataMember]public int Format;[DataMember]public string PluginId="";[DataMember]public string Version="";[DataMember]public string ModId="";[DataMember]public string Mvid="";[DataMember]public string Sha256="";}
 static class NmSignature
 {
  /// <summary>
  /// For example, "Mods/Foo.dll" gives "Mods/Foo.nmsig".
  /// </summary>
  internal static string Sidecar(string dll)=>Path.ChangeExtension(dll,".nmsig");
  internal static NmClaim Verify(string dll,string sidecar=null)
  {
   const string key="<RSAKeyValue><Modulus>xCELlJ2yUiMqx5OpXf53bNgfoAnsVfpSj5co1uOOv6/hzYhSA8X8QYLKDdmhq1DpIEo7Xkey11ks+aIe4e5JaJxVfPOYTFLNYx9HE9AHhcNxOnilcSY/m+gkF4gH/EbymhAgtct/t6AayQ0ImH+QhATKDc/z6F1WYvr3sAhMCQviGkYE2KIS33DNwUAhhbyv08BafRzcKbOcRTe6b4fUnebvTi3O4HROhHIUIcTnFLiNZLUVyLTohphKI/VbZfo6nnB/z7g7OpxIMAU7+sWWDZak6EtZTuJa5hsYVqKTvvilEqE81J9J8UrmqK9dkR3Rhu8C/QQQJjQKRun8luHf2KOXMAOJRal/U+EyPnTCbdaMAVP2izn7it8a+PENkZA1bD34SNc4tYKnUmMyJtEnpN37sBY/BaOOSup0FohgegMsOrYA+/35H3DS5fb2RvJaRWuuiXHW2L2F0WOCak/c9UgHKNmeBEeZM/t0V6A5k7D7n2986YOohXCl4+c1xql7</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
   // Files over 16384 bytes are rejected before they are read.
   string file=sidecar??Sidecar(dll); if(!File.Exists(file)||new FileInfo(file).Length>16384)throw new InvalidDataException("NM-Signatur fehlt oder ist ungültig: "+Path.GetFileName(dll));
   var lines=File.ReadAllLines(file);if(lines.Length!=2)throw new InvalidDataException("Ungültiges NM-Signaturformat.");
   byte[] json=Convert.FromBase64String(lines[0]),signature=Convert.FromBase64String(lines[1]);
   // The signature is checked before deserializing, so unsigned JSON is never parsed.
   using(var rsa=RSA.Create()){rsa.FromXmlString(key);if(!rsa.VerifyData(json,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new InvalidDataException("NM-Signaturprüfung fehlgeschlagen.");}
   NmClaim claim;using(var m=new MemoryStream(json))claim=(NmClaim)new DataContractJsonSerializer(typeof(NmClaim)).ReadObject(m);
   // The hash is written as lowercase hex, so bytes 0xAB,0x01 become "ab01".
   using(var f=File.OpenRead(dll))using(var sha=SHA256.Create())if(claim.Format!=1||string.IsNullOrWhiteSpace(claim.ModId)||string.IsNullOrWhiteSpace(claim.PluginId)||string.IsNullOrWhiteSpace(claim.Version)||claim.Sha256!=BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant())throw new InvalidDataException("NM-DLL wurde verändert oder gehört nicht zur Signatur.");
   return claim;
  }
  internal static void VerifyAddon(Assembly caller,string pluginId,string version)
  {
   // The module version ID ties the claim to one exact build of the assembly, on top of plugin ID,
   // version and assembly name.
   var claim=Verify(caller.Location);if(claim.PluginId!=pluginId||claim.Version!=version||claim.Mvid!=caller.ManifestModule.ModuleVersionId.ToString()||claim.ModId!=caller.GetName().Name)throw new InvalidDataException("NM-Addon-Kennung passt nicht zur signierten DLL.");
   // Matches the attribute by full type name, so BepInEx types are never referenced. Only
   // three-argument forms count, with GUID first and version third.
   var metadata=caller.GetTypes().SelectMany(t=>t.GetCustomAttributesData()).Where(a=>a.AttributeType.FullName=="BepInEx.BepInPlugin"&&a.ConstructorArguments.Count==3).ToArray();
   if(metadata.Length!=1||(string)metadata[0].ConstructorArguments[0].Value!=pluginId||(string)metadata[0].ConstructorArguments[2].Value!=version)throw new InvalidDataException("NM-Plugin-Metadaten passen nicht zur Registrierung.");
  }
 }
}
