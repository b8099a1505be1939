// Stand-in for PnP (PnP.Framework.Utilities.EncryptionUtility), kept in memory.
using System;
using System.Security;

namespace PnP.Framework.Utilities
{
    public static class EncryptionUtility
    {
        public static SecureString ToSecureString(string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                throw new ArgumentException("Input string is empty and cannot be made into a SecureString", nameof(input));
            }
            SecureString secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }
    }
}
