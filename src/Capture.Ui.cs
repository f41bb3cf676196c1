using System;
using System.Runtime.InteropServices;
using ImGuiNET;

namespace BrariVo {
sealed class UiRecoveryState : IDisposable {
    nint state, context;
    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)] static extern nint ImGuiErrorRecoveryState_ImGuiErrorRecoveryState();
    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)] static extern void ImGuiErrorRecoveryState_destroy(nint state);
    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)] static extern void igErrorRecoveryStoreState(nint state);
    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)] static extern void igErrorRecoveryTryToRecoverState(nint state);
    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)] static extern nint igGetCurrentTable();
    [DllImport("cimgui", CallingConvention = CallingConvention.Cdecl)] static extern void igErrorCheckEndFrameRecover(nint log, nint data);
    /// <summary>
    /// Set once the native library turns out to lack the checkpoint exports (Dear ImGui before
    /// 1.91, as ImGui.NET 1.89.1 ships it). Recover then unwinds with that library's end-of-frame
    /// recovery, back to the state NewFrame left, which is where the renderer stores its checkpoint.
    /// </summary>
    static bool endFrameOnly;
    /// <summary>
    /// Throws if a table is open, because the checkpoint has to be taken outside any table.
    /// </summary>
    internal void Store() {
        if (igGetCurrentTable() != 0) throw new InvalidOperationException("Capture UI recovery outside a table.");
        // The native state is created once and reused on later calls. A zero handle means creation
        // failed.
        if (state == 0 && !endFrameOnly)
            try { state = ImGuiErrorRecoveryState_ImGuiErrorRecoveryState(); }
            catch (EntryPointNotFoundException) { endFrameOnly = true; }
        if (endFrameOnly) { context = ImGui.GetCurrentContext(); return; }
        if (state == 0) throw new OutOfMemoryException("Could not create the UI recovery checkpoint.");
        // The context is stored so that recovery acts on the same ImGui context even if another
        // one is current.
        context = ImGui.GetCurrentContext();
        igErrorRecoveryStoreState(state);
    }
    internal void Recover() {
        if (state == 0 && context == 0) return;
        // Open tables are ended here first, before the stored state is restored.
        ImGui.SetCurrentContext(context);
        while (igGetCurrentTable() != 0) ImGui.EndTable();
        if (state == 0) igErrorCheckEndFrameRecover(0, 0);
        else igErrorRecoveryTryToRecoverState(state);
    }
    public void Dispose() {
        // Clearing both handles makes a second Dispose, or a later Recover, do nothing.
        if (state != 0) ImGuiErrorRecoveryState_destroy(state);
        state = context = 0;
    }
}
}
