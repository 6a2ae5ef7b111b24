/*
 * Checks the path's attributes and link count, then builds a protected DACL granting full access
 * only to the current user's SID and SYSTEM. If the existing DACL already matches, nothing is
 * written. Otherwise a second handle with WRITE_DAC is checked against the first by volume and
 * file index. The new DACL is then written and read back, and the saved DACL is restored if the
 * read-back fails. The step name is printed with the native error code when anything throws.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

internal static class PrivateAcl
{
    /// <summary>
    /// These are access rights and SECURITY_INFORMATION flags; Dacl limits every security read and
    /// write to the discretionary ACL.
    /// </summary>
    const uint ReadControl = 0x00020000;
    const uint WriteDac = 0x00040000;
    const uint Dacl = 0x00000004;
    const uint Protected = 0x80000000;
    const uint Unprotected = 0x20000000;

    /// <summary>
    /// Field order follows the native structure GetFileInformationByHandle fills; Volume with
    /// IndexHigh and IndexLow identify the opened object.
    /// </summary>
    struct Info
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created;
        public System.Runtime.InteropServices.ComTypes.FILETIME Accessed;
        public System.Runtime.InteropServices.ComTypes.FILETIME Written;
        public uint Volume;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(
        string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle file, out Info info);

    [DllImport("advapi32", SetLastError = true)]
    static extern bool GetKernelObjectSecurity(SafeFileHandle file, uint part, byte[] buffer, uint size, out uint needed);

    [DllImport("advapi32", SetLastError = true)]
    static extern bool SetKernelObjectSecurity(SafeFileHandle file, uint part, byte[] buffer);

    /// <summary>
    /// Throws Win32Exception with the last error, so callers never receive an invalid handle.
    /// </summary>
    static SafeFileHandle Open(string path, uint access)
    {
        SafeFileHandle file = CreateFile(path, access, 3U, IntPtr.Zero, 3U, 0x02200000, IntPtr.Zero);
        if (file.IsInvalid) throw new Win32Exception();
        return file;
    }

    static byte[] Read(SafeFileHandle file)
    {
        uint needed;
        // The first call passes no buffer only to learn the size; zero, or a size above the
        // ReadControl value, is treated as failure.
        GetKernelObjectSecurity(file, Dacl, null, 0U, out needed);
        if (needed == 0U || needed > ReadControl) throw new Win32Exception();
        byte[] bytes = new byte[needed];
        if (!GetKernelObjectSecurity(file, Dacl, bytes, needed, out needed)) throw new Win32Exception();
        return bytes;
    }

    static bool IsProtected(RawSecurityDescriptor sd)
    {
        return (sd.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0;
    }

    static string Sddl(byte[] data)
    {
        return new RawSecurityDescriptor(data, 0).GetSddlForm(AccessControlSections.Access);
    }

    static bool Matches(byte[] actual, RawSecurityDescriptor wanted)
    {
        RawSecurityDescriptor view = new RawSecurityDescriptor(actual, 0);
        // Requires the protected flag and exactly two ACEs, compared in either order, so swapped
        // user and SYSTEM entries still match.
        if (!IsProtected(view) || view.DiscretionaryAcl == null || view.DiscretionaryAcl.Count != 2) return false;
        RawAcl a = view.DiscretionaryAcl;
        RawAcl b = wanted.DiscretionaryAcl;
        return a[0].Equals(b[0]) && a[1].Equals(b[1]) || a[1].Equals(b[0]) && a[0].Equals(b[1]);
    }

    static void Write(SafeFileHandle file, byte[] bytes, uint flags)
    {
        if (!SetKernelObjectSecurity(file, Dacl | flags, bytes)) throw new Win32Exception();
    }

    static int Main(string[] args)
    {
        // Becomes the error text prefix, e.g. "write-5" for a Win32Exception with code 5 thrown
        // after step is "write".
        string step = "open";
        try
        {
            // Exit codes: 2 wrong arguments, 3 refused object, 1 any exception, 0 success or
            // already matching.
            if (args.Length != 1) return 2;
            using (SafeFileHandle file = Open(args[0], ReadControl))
            {
                Info info;
                if (!GetFileInformationByHandle(file, out info)) throw new Win32Exception();
                bool directory = (info.Attributes & 0x00000010) != 0;
                // Directories skip the link-count test; a file whose Links is not 1 is refused.
                if ((info.Attributes & 0x00000400) != 0 || !directory && info.Links != 1U) {
                    Console.Error.Write("unsafe");
                    return 3;
                }

                // On directories, OICI makes both entries inherit to child files and folders.
                string inherit = directory ? "OICI" : "";
                string owner = WindowsIdentity.GetCurrent().User.Value;
                RawSecurityDescriptor wanted = new RawSecurityDescriptor(
                    "D:P(A;" + inherit + ";FA;;;" + owner + ")(A;" + inherit + ";FA;;;SY)");

                step = "read";
                if (Matches(Read(file), wanted)) return 0;

                step = "write";
                using (SafeFileHandle writer = Open(args[0], ReadControl | WriteDac))
                {
                    Info now;
                    if (!GetFileInformationByHandle(writer, out now)) throw new Win32Exception();
                    // The reopened handle must name the same object with the same checks passing;
                    // otherwise it returns 3 before writing.
                    if (now.Volume != info.Volume || now.IndexLow != info.IndexLow || now.IndexHigh != info.IndexHigh ||
                        (now.Attributes & 0x00000400) != 0 || !directory && now.Links != 1U) return 3;

                    byte[] before = Read(writer);
                    byte[] after = new byte[wanted.BinaryLength];
                    wanted.GetBinaryForm(after, 0);
                    Write(writer, after, Protected);
                    try
                    {
                        step = "verify";
                        if (!Matches(Read(writer), wanted)) throw new InvalidOperationException();
                    }
                    catch
                    {
                        // The restore keeps the saved descriptor's protection state.
                        step = "rollback";
                        Write(writer, before, IsProtected(new RawSecurityDescriptor(before, 0)) ? Protected : Unprotected);
                        // A differing SDDL throws a new exception reported as "rollback-0";
                        // otherwise the original is rethrown as "verify" with its code, 0 for a
                        // mismatch.
                        if (Sddl(Read(writer)) != Sddl(before)) throw new InvalidOperationException();
                        step = "verify";
                        throw;
                    }
                }
            }
            return 0;
        }
        catch (Exception ex)
        {
            Win32Exception w = ex as Win32Exception;
            Console.Error.Write(step + "-" + (w == null ? 0 : w.NativeErrorCode));
            return 1;
        }
    }
}
