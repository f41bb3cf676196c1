using System;
namespace BrariVo;
internal static class WorkspaceHotkeyTests {
    public static void Run() {
        int checks = 0;
        // Each tuple is the input text, the expected modifier mask and the expected key code; the
        // padded lower-case case requires TryParse to tolerate spaces and letter case.
        foreach (var c in new[]{("Win+S",0x0008u,(uint)'S'),("Ctrl+Alt+S",0x0003u,(uint)'S'),(" shift + control + F10 ",0x0006u,0x79u),("Win+1",0x0008u,0x31u)}) {
            Assert(WorkspaceHotkey.TryParse(c.Item1,out uint mod,out uint key)&&mod==c.Item2&&key==c.Item3,"parse "+c.Item1);
        }
        // Every input here must fail TryParse, including null, empty text and a 65-character
        // string.
        foreach (string s in new[]{null,"","S","Win","Win+Win+S","Ctrl+S+T","Win+","Alt+65536","Ctrl+None","Ctrl+LWin","Ctrl+RControlKey","Win+LButton",new string('x',65)})
            Assert(!WorkspaceHotkey.TryParse(s,out _,out _),"refuse malformed or modifier-only chord");
        Console.WriteLine($"Workspace shortcut checks: {checks} passed.");
        // A failing check throws at once, so the printed count is reached only when every check
        // passes.
        void Assert(bool valid,string message){if(!valid)throw new InvalidOperationException("Workspace shortcut: "+message);checks++;}
    }
}
