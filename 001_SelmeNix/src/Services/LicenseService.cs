/*
 * Reads license.json from the install path and deserializes it into a LicenseDto; read and parse
 * errors reach the caller unhandled.
 */
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using SelmeNix.Models;
using SelmeNix.Utils;

namespace SelmeNix.Services
{
    internal class LicenseService
    {
        public static LicenseDto GetLicense()
        {
            return JsonConvert.DeserializeObject<LicenseDto>(File.ReadAllText(GetLicenseFilePath()));
        }
        public static string GetLicenseFilePath()
        {
            return Const.installPath + "\\license.json";
        }
    }
}
