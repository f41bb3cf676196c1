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
    /// <summary>
    /// Throws if a table is open, because the checkpoint has to be taken outside any table.
    /// </summary>
    internal void Store() {
        if (igGetCurrentTable() != 0) throw new InvalidOperationException("Capture UI recovery outside a table.");
        // The native state is created once and reused on later calls. A zero handle means creation
        // failed.
        if (state == 0) state = ImGuiErrorRecoveryState_ImGuiErrorRecoveryState();
        if (state == 0) throw new OutOfMemoryException("Could not create the UI recovery checkpoint.");
        // The context is stored so that recovery acts on the same ImGui context even if another
        // one is current.
        context = ImGui.GetCurrentContext();
        igErrorRecoveryStoreState(state);
    }
    internal void Recover() {
        if (state == 0) return;
        // Open tables are ended here first, before the stored state is restored.
        ImGui.SetCurrentContext(context);
        while (igGetCurrentTable() != 0) ImGui.EndTable();
        igErrorRecoveryTryToRecoverState(state);
    }
    public void Dispose() {
        if (state == 0) return;
        // Clearing both handles makes a second Dispose, or a later Recover, do nothing.
        ImGuiErrorRecoveryState_destroy(state); state = context = 0;
    }
}
}
