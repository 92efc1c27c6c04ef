/*
 * Creates a hash algorithm for a HashType and supports only SHA-256; any other value throws
 * InvalidEnumArgumentException, which is logged and rethrown.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using Torritix.Client.Framework.AutoUpdate.Interfaces;


namespace Torritix.Client.Framework.UpdateManager.Plugin
{
    public class CryptoServiceProviderFactory
    {
        /// <summary>
        /// Holds only the latest instance created. Each call returns a new instance that the caller
        /// must dispose, and both callers do so with using.
        /// </summary>
        private HashAlgorithm cryptoProvider;

        public HashAlgorithm GetCryptoProvider(HashType type)
        {
            try
            {
                if (type == HashType.SHA256)
                {
                    cryptoProvider = new SHA256CryptoServiceProvider();
                }
                else
                {
                    throw new InvalidEnumArgumentException();
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception while creating cryptoProvider." + e.Message);
                Log.Trace(e.ToString());
                throw;
            }

            return cryptoProvider;
        }
    }
}
