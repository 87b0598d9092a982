// Replacement for the ProcessPrivileges package, which no registry here serves. It holds only the
// members RepairFolderPermissions calls and was written from that caller.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ProcessPrivileges
{
    public enum Privilege
    {
        TakeOwnership,
        Restore
    }

    /// <summary>
    /// Enables the given privileges on the token of a process until it is disposed, which puts each
    /// back as it was. Where the runtime has no Windows token it enables nothing.
    /// </summary>
    public sealed class PrivilegeEnabler : IDisposable
    {
        private const uint TokenAdjustPrivileges = 0x20;
        private const uint TokenQuery = 0x8;
        private const uint SePrivilegeEnabled = 0x2;

        private readonly List<TokenPrivileges> _previousStates = new List<TokenPrivileges>();
        private IntPtr _token;

        public PrivilegeEnabler(Process process, params Privilege[] privileges)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            if (!OpenProcessToken(process.Handle, TokenAdjustPrivileges | TokenQuery, out _token))
            {
                throw new Win32Exception();
            }

            foreach (var privilege in privileges)
            {
                var newState = new TokenPrivileges { PrivilegeCount = 1, Attributes = SePrivilegeEnabled };
                if (!LookupPrivilegeValue(null, "Se" + privilege + "Privilege", out newState.Luid))
                {
                    throw new Win32Exception();
                }

                TokenPrivileges previousState;
                // It succeeds without enabling a privilege the account does not hold, and then
                // reports that through the last error.
                if (!AdjustTokenPrivileges(_token, false, ref newState, Marshal.SizeOf(newState), out previousState, out _)
                    || Marshal.GetLastWin32Error() != 0)
                {
                    throw new Win32Exception();
                }
                _previousStates.Add(previousState);
            }
        }

        public void Dispose()
        {
            if (_token == IntPtr.Zero)
            {
                return;
            }

            foreach (var previousState in _previousStates)
            {
                var state = previousState;
                AdjustTokenPrivileges(_token, false, ref state, Marshal.SizeOf(state), out _, out _);
            }
            CloseHandle(_token);
            _token = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges,
            ref TokenPrivileges newState, int bufferLength, out TokenPrivileges previousState, out int returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
