/*
 * Exposes the local-machine and current-user registry root handles as pointer-sized values.
 */
using System;
using System.Management;

namespace JALVIVIK.VPNClient
{
    public static class RegHive
    {
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);
        public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u);
    }
}
