/*
 * Stores users in an SQLite USERS table from the fiscal module, with roles kept as JSON text. The
 * constructor creates the table and a unique PIN index. It then seeds an admin and an inspector
 * whenever none exists, and a cashier only when the table is new. Each read maps rows through
 * ConvertToUser, and writes turn SQLite constraint errors into InvalidOperationException.
 */
using Commons.Users;
using Commons.Utils;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using ServerCommons.Utils;
using System;
using System.Collections.Generic;

namespace FiscalCore.Core.Users
{
    public class UserFacade : IDisposable
    {
        private readonly BaseFiscalModuleWrapper fiscalModule;
        private readonly SQLiteFacade sqlite;

        public UserFacade(BaseFiscalModuleWrapper fiscalModule)
        {
            this.fiscalModule = fiscalModule;
            sqlite = fiscalModule.SQLite;

            // Existence is checked before CREATE TABLE IF NOT EXISTS, so isNewTable is true only
            // on the first run against this database.
            bool isNewTable = string.IsNullOrEmpty(sqlite.ExecuteScalar<string>("SELECT name FROM sqlite_master WHERE type='table' AND name='USERS'", null));
            sqlite.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS USERS (ID INTEGER PRIMARY KEY AUTOINCREMENT, NAME TEXT NOT NULL, PIN TEXT NOT NULL, ROLES TEXT NOT NULL);", null);
            // The unique index lets a PIN identify at most one user, and it is what makes
            // duplicate PINs fail in AddUser and UpdateUser.
            sqlite.ExecuteNonQuery("CREATE UNIQUE INDEX IF NOT EXISTS IDX_USERS_PIN ON USERS (PIN);", null);

            // Matches the quoted role name inside the stored JSON, such as [{"type":"Admin"}].
            // Because the check runs on every construction, a deleted admin is recreated next
            // time; if another user already holds the seed PIN, AddUser throws and construction
            // fails.
            if (sqlite.ExecuteScalar<long>("SELECT COUNT(*) FROM USERS WHERE ROLES LIKE '%\"Admin\"%'", null) == 0)
            {
                AddUser(new User
                {
                    Name = "Админ",
                    Pin = "1397",
                    Roles = new UserRole[] { new UserRole { Type = RoleTypeEnum.Admin } }
                });
            }

            if (sqlite.ExecuteScalar<long>("SELECT COUNT(*) FROM USERS WHERE ROLES LIKE '%\"Inspector\"%'", null) == 0)
            {
                AddUser(new User
                {
                    Name = "Инспектор",
                    Pin = "3514",
                    Roles = new UserRole[] { new UserRole { Type = RoleTypeEnum.Inspector } }
                });
            }

            // Unlike the admin and inspector, the default cashier is seeded only once, so deleting
            // it is permanent.
            if (isNewTable)
            {
                AddUser(new User
                {
                    Name = "Кассир",
                    Pin = "0000",
                    Roles = new UserRole[] { new UserRole { Type = RoleTypeEnum.Cashier } }
                });
            }
        }

        /// <summary>
        /// The PIN is the lookup key; an unknown PIN throws FiscalCoreException with PIN_ERROR
        /// rather than returning null.
        /// </summary>
        public User VerifyPin(string pin)
        {
            var parameters = new Dictionary<string, object>
                {
                    { "@pin", pin },
                };

            var users = sqlite.ExecuteQuery("SELECT * FROM USERS WHERE PIN = @pin;", parameters);
            if (users.Count == 0)
                throw new FiscalCoreException(FiscalErrorEnum.PIN_ERROR, "Пользователь с таким пином не найден"); // не найден пользователь с таким пином
            else
                return ConvertToUser(users[0]);
        }

        /// <summary>
        /// Columns are read by their upper-case names; UserCheckTime is not stored and stays 0.
        /// </summary>
        private User ConvertToUser(IDictionary<string, object> row)
        {
            return new User
            {
                Id = Convert.ToInt64(row["ID"]),
                Name = Convert.ToString(row["NAME"]),
                Pin = Convert.ToString(row["PIN"]),
                Roles = JsonConvert.DeserializeObject<UserRole[]>(Convert.ToString(row["ROLES"]))
            };
        }

        public User[] GetAllUsers()
        {
            List<User> users = new List<User>();
            var rows = sqlite.ExecuteQuery("SELECT * FROM USERS", null);
            foreach (var row in rows)
            {
                users.Add(ConvertToUser(row));
            }

            return users.ToArray();
        }

        /// <summary>
        /// Returns null for an unknown id, unlike VerifyPin, which throws.
        /// </summary>
        public User GetUserById(long id)
        {
            var parameters = new Dictionary<string, object>
            {
                { "@id", id }
            };
            var rows = sqlite.ExecuteQuery("SELECT * FROM USERS WHERE ID = @id;", parameters);
            if (rows.Count == 0)
                return null;
            else
                return ConvertToUser(rows[0]);
        }

        public User AddUser(User user)
        {
            var parameters = new Dictionary<string, object>
                {
                    { "@name", user.Name },
                    { "@pin", user.Pin },
                    { "@roles", JsonConvert.SerializeObject(user.Roles) }
                };
            try
            {
                // The insert and last_insert_rowid run as one scalar command; the new id is
                // written into the passed object, and that same instance is returned.
                user.Id = sqlite.ExecuteScalar<long>("INSERT INTO USERS (NAME, PIN, ROLES) VALUES (@name, @pin, @roles); SELECT last_insert_rowid();", parameters);
                return user;
            }
            catch (SqliteException ex)
            {
                // 19 is SQLite's constraint-violation code; the original exception is kept as
                // InnerException, and other errors are rethrown unchanged.
                if (ex.SqliteErrorCode == 19)
                {
                    throw new InvalidOperationException("Пользователь с таким пином уже существует", ex);
                }
                throw;
            }
        }

        public void UpdateUser(User user)
        {
            var parameters = new Dictionary<string, object>
                {
                    { "@id", user.Id },
                    { "@name", user.Name },
                    { "@pin", user.Pin },
                    { "@roles", JsonConvert.SerializeObject(user.Roles) }
                };
            try
            {
                // An id with no row updates nothing and raises no error.
                sqlite.ExecuteNonQuery("UPDATE USERS SET NAME = @name, PIN = @pin, ROLES = @roles WHERE ID = @id;", parameters);
            }
            catch (SqliteException ex)
            {
                if (ex.SqliteErrorCode == 19)
                {
                    throw new InvalidOperationException("Пользователь с таким пином уже существует", ex);
                }
                throw;
            }
        }

        public void RemoveUser(long id)
        {
            var parameters = new Dictionary<string, object>
                {
                    { "@id", id },
                };

            // Removing an id that does not exist is a silent no-op.
            sqlite.ExecuteNonQuery("DELETE FROM USERS WHERE ID = @id;", parameters);
        }

        /// <summary>
        /// Nothing is released here; the SQLite facade is taken from the fiscal module and not
        /// disposed by this class.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
