/*
 * Builds short machine identifiers with static methods that share no state: an uppercase hex
 * SHA-256 digest of UTF-8 text, the first non-empty network physical address, and an
 * eight-character name from machine name, user name and fixed padding.
 */
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace loginManagerUtils
{
    public class MiscUtils
    {
        // One way cryptography
        public static string GetStringHash(string text)
        {
            // Null and empty input both return an empty string instead of a digest.
            if (string.IsNullOrEmpty(text))
            {
                return String.Empty;
            }

            using (SHA256Managed sha = new SHA256Managed())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                // BitConverter yields dash-separated uppercase byte pairs, so removing dashes
                // leaves 64 hex characters.
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", String.Empty);
            }

        }


        public static string GetMACAddress()
        {
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            String sMacAddress = string.Empty;
            foreach (NetworkInterface adapter in nics)
            {
                // Once a non-empty address is stored, later adapters are skipped; with none, the
                // result is empty.
                if (sMacAddress == String.Empty)// only return MAC Address from first card  
                {
                    sMacAddress = adapter.GetPhysicalAddress().ToString();
                }
            }
            return sMacAddress;
        } // GetMACAddress

        // has to bee 8 letter
        public static string GetUniqueName()
        {
            string hashedM;
            string m = Environment.MachineName.ToUpper();
            if (m.Length == 8)
            {
                hashedM = m;
            }
            else if (m.Length > 8)
            {
                hashedM = m.Substring(0, 8);
            }
            else
            {
                // MachineName length less than 8, append user name
                string u = Environment.UserName.ToUpper();
                hashedM = m + u;
                if (hashedM.Length > 8)
                {
                    hashedM = hashedM.Substring(0, 8);
                }
                else if (hashedM.Length < 8)
                {
                    // Example: machine "PC1" and user "BOB" give "PC1BOB", so addCount is 2 and
                    // two padding letters complete eight.
                    int addCount = 8 - hashedM.Length;
                    string padding = "ROSIDSOWKL";
                    hashedM += padding.Substring(0, addCount);
                }
            }
            return hashedM;
        }
    }
}
