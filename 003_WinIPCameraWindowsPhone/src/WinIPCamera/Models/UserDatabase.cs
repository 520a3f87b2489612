/*
 * Keeps the web server's users in a static list and mirrors it as indented JSON in the file at
 * App.DBPath. Initialize loads that file, or seeds two default accounts and writes them. After
 * that, every add, update or remove rewrites the whole file. Reads hand out copies, so callers
 * cannot change stored entries. Call Initialize first: until then the list is empty, and any
 * change would overwrite the file with that change alone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WinIPCamera.Models
{
    public class User
    {
        public string sUserName { get; set; }
        public string sPassword { get; set; }
        public string sProfile { get; set; }   // UserDatabase.sAdminProfile or UserDatabase.sViewerProfile
    }

    /// <summary>
    /// The users of the web server, kept as JSON in the file App.DBPath
    /// </summary>
    public static class UserDatabase
    {
        public const string sAdminProfile = "admin";
        public const string sViewerProfile = "viewer";

        /// <summary>
        /// Replaced as a whole by Initialize; every read and change happens under _oLock.
        /// </summary>
        static List<User> _listUsers = new List<User>();
        /// <summary>
        /// SaveAsync's background task also takes this lock, so serialization never sees a
        /// half-applied change.
        /// </summary>
        static readonly object _oLock = new object();

        /// <summary>
        /// Loads the users from App.DBPath; when the file is missing, creates it with admin/admin and viewer/viewer
        /// </summary>
        public static async Task Initialize()
        {
            if (File.Exists(App.DBPath))
            {
                // Read on a worker thread and outside the lock.
                string sJson = await Task.Run(() => File.ReadAllText(App.DBPath));
                lock (_oLock)
                {
                    // A file containing JSON null yields an empty list rather than a null one.
                    _listUsers = JsonConvert.DeserializeObject<List<User>>(sJson) ?? new List<User>();
                }
            }
            else
            {
                lock (_oLock)
                {
                    _listUsers = new List<User>
                    {
                        new User { sUserName = "admin", sPassword = "admin", sProfile = sAdminProfile },
                        new User { sUserName = "viewer", sPassword = "viewer", sProfile = sViewerProfile }
                    };
                }
                // Saved right away so the file exists on the next start.
                await SaveAsync();
            }
        }

        public static List<User> GetUsers()
        {
            lock (_oLock)
            {
                // Builds new User objects each call, so edits to the result leave the stored users
                // unchanged.
                return _listUsers.Select(u => new User { sUserName = u.sUserName, sPassword = u.sPassword, sProfile = u.sProfile }).ToList();
            }
        }

        public static User GetUser(string sUserName)
        {
            lock (_oLock)
            {
                User oUser = _listUsers.FirstOrDefault(u => u.sUserName == sUserName);
                // Null when no name matches; if the file holds duplicate names, the first wins.
                return oUser == null ? null : new User { sUserName = oUser.sUserName, sPassword = oUser.sPassword, sProfile = oUser.sProfile };
            }
        }

        /// <summary>
        /// Adds the user, or replaces the password and profile of the user of the same name; saves
        /// </summary>
        public static async Task AddOrUpdateUserAsync(User oUser)
        {
            lock (_oLock)
            {
                // Names compare with ==, which is case-sensitive, so "Admin" and "admin" are
                // different users.
                User oUserExisting = _listUsers.FirstOrDefault(u => u.sUserName == oUser.sUserName);
                if (oUserExisting == null)
                {
                    // Stores a copy, so later edits to oUser by the caller do not reach the list.
                    _listUsers.Add(new User { sUserName = oUser.sUserName, sPassword = oUser.sPassword, sProfile = oUser.sProfile });
                }
                else
                {
                    oUserExisting.sPassword = oUser.sPassword;
                    oUserExisting.sProfile = oUser.sProfile;
                }
            }
            // Awaited outside the lock, because C# forbids await inside a lock block; SaveAsync
            // locks on its own.
            await SaveAsync();
        }

        public static async Task RemoveUserAsync(string sUserName)
        {
            lock (_oLock)
            {
                // Removes every entry with that name; if none match, the file is still rewritten.
                _listUsers.RemoveAll(u => u.sUserName == sUserName);
            }
            await SaveAsync();
        }

        static async Task SaveAsync()
        {
            await Task.Run(() =>
            {
                lock (_oLock)
                {
                    // Holding the lock while writing makes concurrent saves run one after another,
                    // each with the current list.
                    File.WriteAllText(App.DBPath, JsonConvert.SerializeObject(_listUsers, Formatting.Indented));
                }
            });
        }
    }
}
