using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelmeNix.Utils
{
    public static class WhiteListFile
    {
        /// <summary>
        /// The set is cleared first, so a missing file leaves it empty. Blank lines become empty
        /// entries, and duplicate lines collapse in the set.
        /// </summary>
        public static void LoadUserWhitelist(HashSet<string> userWhitelist, string type)
        {
            userWhitelist.Clear();
            string filePath = GetUserWhitelistFilePath(type);
            if (File.Exists(filePath))
            {
                string[] users = File.ReadAllLines(filePath);
                foreach (var user in users)
                {
                    userWhitelist.Add(user);
                }
            }
        }

        /// <summary>
        /// Reloads the user set from its file, then tells which list holds the item.
        /// </summary>
        public static LoadWhiteStatus LoadWhiteList_AndCheck(HashSet<string> saasWhitelist, HashSet<string> userWhitelist, string type, string item)
        {
            LoadUserWhitelist(userWhitelist, type);
            if (saasWhitelist.Contains(item))
            {
                return LoadWhiteStatus.InSaasWhiteList;
            }
            if (userWhitelist.Contains(item))
            {
                return LoadWhiteStatus.InUserWhiteList;
            }
            return LoadWhiteStatus.NotInWhiteList;
        }

        /// <summary>
        /// The file is rewritten only when there is something to delete; with no delete items it is
        /// just read.
        /// </summary>
        public static void LoadUserWhitelist_DeleteIfNeeded(HashSet<string> userWhitelist, string type, IEnumerable<string> deleteItems)
        {

            // Clear(): Removes all elements from the userWhitelist, making it empty.
            // We always want to clear the existing content so that we can rebuild it from scratch.
            userWhitelist.Clear();  // 1. clear the whole userWhitelist

            // Construct the full file path for the user's whitelist based on the provided type.
            string filePath = GetUserWhitelistFilePath(type);

            // Case 1: deleteItems is null or empty.
            // In this case, the code assumes no deletions are needed and directly loads all items 
            // from the whitelist file into the userWhitelist object.
            if (deleteItems == null || deleteItems.Count() == 0) // 2. nothing to delete. return everything
            {
                if (File.Exists(filePath))
                {
                    string[] users = File.ReadAllLines(filePath);
                    foreach (var user in users)
                    {
                        userWhitelist.Add(user);
                    }
                    return;
                }
                return;
            }

            // Case 2: deleteItems contains specific items to be deleted.
            // The code loops through each item in the whitelist file, checking if it exists in the deleteItems list.
            // If an item is not in the deleteItems list, it's added to the userWhitelist.
            if (File.Exists(filePath))  // 3. remove the deleteitems and return others
            {
                string[] users = File.ReadAllLines(filePath);
                foreach (var user in users)
                {
                    // Matching is exact and case-sensitive; Contains on a plain IEnumerable scans
                    // it once per line.
                    if (!deleteItems.Contains(user))
                    {
                        userWhitelist.Add(user);
                    }
                }
                //  After loading all items, the function calls SaveListToUserWhitelist(userWhitelist, type).
                // This saves the newly updated userWhitelist back to the file, overwriting the old contents and effectively removing the items in deleteItems.
                SaveListToUserWhitelist(userWhitelist, type); // 3. save

            }
        }

        /// <summary>
        /// Overwrites the whole file, in the set's enumeration order.
        /// </summary>
        public static void SaveListToUserWhitelist(HashSet<string> userWhitelist, string type)
        {
            File.WriteAllLines(GetUserWhitelistFilePath(type), userWhitelist);
        }

        public static void SaveItemToUserWhitelist_old(string item, string type)
        {
            File.AppendAllLines(GetUserWhitelistFilePath(type), new[] { item });
        }

        /// <summary>
        /// FileShare.ReadWrite lets other readers and writers keep the file open during the append;
        /// only IOException is logged, and other exceptions propagate. Duplicates are not checked.
        /// </summary>
        public static void SaveItemToUserWhitelist(string item, string type)
        {
            string filePath = GetUserWhitelistFilePath(type);

            try
            {
                // Open the file in append mode, allowing shared read/write access
                using (FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    // Create a StreamWriter to write to the file.
                    using (StreamWriter writer = new StreamWriter(fs))
                    {
                        // Write the item to the file.
                        writer.WriteLine(item);
                    }
                }
            }
            catch (IOException ex)
            {
                Logger.Log("Error writing to whitelist file: " + ex.Message);
            }
        }

        /// <summary>
        /// The type goes into the file name unchanged, e.g. "web" gives Whitelist_web.txt. Creating
        /// the file on first use means reads never meet a missing file.
        /// </summary>
        public static string GetUserWhitelistFilePath(string type)
        {
            string filePath = Path.Combine(Const.installPath, $"Whitelist_{type}.txt");
            if (!File.Exists(filePath))
            {
                File.Create(filePath).Close();
            }
            return filePath;
        }
    }
}
