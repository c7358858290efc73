/*
 * Treats the system as Windows 10 when the reported OS major version is exactly 10.
 */
using System;

namespace QuadaNor.Comm
{
    public class EnvironmentUtil
    {
        public static bool IsWindows10() { 
            return Environment.OSVersion.Version.Major == 10;
        }
    }
}
