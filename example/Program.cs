// The start: does the host's part and no more. It points the BepInEx stand-in at ./BepInEx, loads
// CorePlugin as BepInEx does, takes each argument as one frame's input (a KeyCode name is pressed,
// other text clicks the button showing it), runs one more frame and prints what that frame drew.
// The log lines are printed as they are written.
using System;
using System.IO;
using UnityEngine;
using Welvavia.REPO.Core;

Stubs.Loader.Use(Path.Combine(Environment.CurrentDirectory, "BepInEx"));
Stubs.Loader.Load<CorePlugin>();
foreach (var input in args)
{
    if (Enum.TryParse(input, out KeyCode key)) Stubs.Engine.Press(key); else Stubs.Engine.Click(input);
    Stubs.Engine.Frame();
}
Stubs.Engine.Frame();
foreach (var item in Stubs.Engine.Drawn) if (item.Length > 0) Console.WriteLine(item);
