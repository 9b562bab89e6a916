// Stand-in for the platform's media-file metadata reader (Velneto.RetailPlatform.RpCommonCode): size, dates and MD5 of the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Velneto.RetailPlatform.RpCommonCode
{
    public static class AdditionalMetaData
    {
        /// <summary>The key MetadataGenerator.MD5Hash names for the content hash.</summary>
        private const string MD5Hash = "http://ns.kodakalaris.com/sem/1.0/Hash_MD5";
        private const string Ns = "http://ns.velneto.com/sem/1.0/";

        /// <summary>
        /// Predicate URI to value for the metadata read from the media file itself; null when there is no such file.
        /// </summary>
        public static Dictionary<string, object> GetAdditionalMetadata(string mediaPath)
        {
            FileInfo file = new FileInfo(mediaPath);
            if (!file.Exists)
            {
                return null;
            }
            return new Dictionary<string, object>
            {
                { Ns + "FileSize", file.Length },
                { Ns + "FileCreated", file.CreationTime },
                { Ns + "FileModified", file.LastWriteTime },
                { MD5Hash, Md5Hex(mediaPath) },
            };
        }

        /// <summary>Lower-case hex MD5 of the file's bytes.</summary>
        internal static string Md5Hex(string path)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
