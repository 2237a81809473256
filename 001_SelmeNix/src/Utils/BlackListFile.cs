/*
 * Keeps each user blacklist as a text file with one entry per line, named after a type string and
 * placed in the install folder. The load methods refill a caller-owned HashSet from that file. The
 * save methods either rewrite the whole file from the set or append one line to it. Every method
 * first gets its path from GetUserBlacklistFilePath, which creates an empty file when none exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelmeNix.Utils;

public static class BlackListFile
{
    //ユーザーブラックリストをプロセスのリストに読み込む関数
    public static void LoadUserBlacklist(HashSet<string> userBlacklist, string type)
    {
        // Clearing first makes the set mirror the file exactly, so entries dropped from the file
        // don't linger; duplicate lines collapse into one set entry.
        userBlacklist.Clear();
        var userBlacklistFile = GetUserBlacklistFilePath(type);

        if (File.Exists(userBlacklistFile))
        {
            var filelines = File.ReadAllLines(userBlacklistFile);
            foreach (var item in filelines)
            {
                userBlacklist.Add(item);
            }
        }
    }

    // Reloads the user set from its file, then tells which list holds the item.
    public static LoadWhiteStatus LoadBlackList_AndCheck(HashSet<string> saasBlacklist, HashSet<string> userBlacklist, string type, string item)
    {
        // The set is reloaded on every call so that edits other writers made to the file are seen.
        // The SaaS set is checked first, so an item in both lists reports InSaasBlackList.
        LoadUserBlacklist(userBlacklist, type);
        if (saasBlacklist.Contains(item))
        {
            return LoadWhiteStatus.InSaasBlackList;
        }
        if (userBlacklist.Contains(item))
        {
            return LoadWhiteStatus.InUserBlackList;
        }
        // Returned when neither set holds the item.
        return LoadWhiteStatus.NotInWhiteList;
    }

    //ユーザーブラックリストをプロセスのリストに読み込み、削除項目を取り除く関数
    public static void LoadUserBlacklist_DeleteIfNeeded(HashSet<string> userBlacklist, string type, IEnumerable<string> deleteItems)
    {
        userBlacklist.Clear();
        var userBlacklistFile = GetUserBlacklistFilePath(type);

        // With a null or empty delete list this is a plain load and the file is not rewritten.
        if (deleteItems == null || deleteItems.Count() == 0)
        {
            if (File.Exists(userBlacklistFile))
            {
                var filelines = File.ReadAllLines(userBlacklistFile);
                foreach (var item in filelines)
                {
                    userBlacklist.Add(item);
                }
            }
        }
        else
        {
            if (File.Exists(userBlacklistFile))
            {
                var filelines = File.ReadAllLines(userBlacklistFile);
                foreach (var item in filelines)
                {
                    // Example: file lines a, b, c with deleteItems {b} give the set {a, c}, and
                    // the file is then rewritten as those two lines.
                    if (!deleteItems.Contains(item))
                    {
                        userBlacklist.Add(item);
                    }
                }
                // Writing the set back makes the removals last. It also drops duplicate lines, and
                // the line order follows the HashSet's enumeration rather than the old file order.
                SaveListToUserBlacklist(userBlacklist, type);
            }
        }
    }

    //プロセスのリストをユーザーブラックリストに書き込む関数
    public static void SaveListToUserBlacklist(HashSet<string> userBlacklist, string type)
    {
        // Save the user blacklist here
        var userBlacklistFile = GetUserBlacklistFilePath(type);
        // Overwrites the whole file, so anything appended since the last load is lost unless it is
        // in the set.
        File.WriteAllLines(userBlacklistFile, userBlacklist);
    }

    //プロセス名をユーザーブラックリストに追加する関数
    public static void SaveItemToUserBlacklist_old(string item, string type)
    {
        var userBlacklistFile = GetUserBlacklistFilePath(type);

        File.AppendAllLines(userBlacklistFile, new[] { item });
    }

    //プロセス名をユーザーブラックリストに追加する関数
    public static void SaveItemToUserBlacklist(string item, string type)
    {
        var userBlacklistFile = GetUserBlacklistFilePath(type);

        try
        {
            // Append mode adds to the end of the file, and FileShare.ReadWrite lets other handles
            // read or write the file while this one is open.
            using (var fileStream = new FileStream(userBlacklistFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            using (var streamWriter = new StreamWriter(fileStream))
            {
                streamWriter.WriteLine(item);
            }
        }
        catch(System.IO.IOException e)
        {
            // Only IOException is caught: the item is not written and the error is logged. Other
            // exceptions propagate to the caller.
            Logger.Log("Error writing to blacklist file: " + e.Message);
        }
    }

    //ユーザーブラックリストのパスを取得する関数
    public static string GetUserBlacklistFilePath(string type)
    {
        string userBlacklistFile;
        userBlacklistFile = Path.Combine(Const.installPath, "Blacklist_" + type + ".txt");

        if (!File.Exists(userBlacklistFile))
        {
            // File.Create returns an open stream. Closing it at once frees the handle so the
            // caller's later read or write on this path isn't blocked.
            File.Create(userBlacklistFile).Close();
        }
        return userBlacklistFile;
    }
}
