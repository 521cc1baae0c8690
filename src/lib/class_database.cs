/*
 * Data access for users, lab time slots and a small key/value Utils table in SQL Server, using the
 * connection string named DatabaseConnectionString from configuration. Every query method opens
 * its own connection through createConnection, runs parameterized commands and closes it, so no
 * connection is shared between calls. Passwords are stored and compared as the SHA1 digest of the
 * password with the salt field appended, so addUser and checkLogin must hash the same way.
 * addUser, addLab and bookUser return an id or "ok" on success and otherwise a message starting
 * with "Chyba:". The Utils rows hold the heartbeat and nonce values between requests.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Web.Security;
using System.Web.Helpers;

namespace agilent_test.lib
{
    public class class_database
    {
        // Deklarace clenske promenne pro spojeni s databazi
        private SqlConnection _dbConnection;
        // Salt
        private string salt = "SALT_PLACEHOLDER";
        // Konstruktor tridy
        public class_database()
        {

        }

        /// <summary>
        /// Builds a new, unopened connection on each call; the caller owns it and disposes it
        /// through a using block.
        /// </summary>
        private SqlConnection createConnection()
        {
            return new SqlConnection(ConfigurationManager.ConnectionStrings["DatabaseConnectionString"].ConnectionString);    
        }

        /// <summary>
        /// Returns true when the SHA1 digest of Pass plus salt equals the Pass column stored for
        /// Name.
        /// </summary>
        public bool checkLogin(string Name, string Pass)
        {
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT Pass FROM Uzivatele WHERE Name = @Name", dbConnection))
                {
                    // addUser stores hashes made the same way, so changing the salt makes every
                    // existing password stop matching.
                    string hashPass = Crypto.SHA1(Pass+salt);
                    cmd.Parameters.AddWithValue("@Name", Name);
                    object res = cmd.ExecuteScalar();
                    // An unknown Name returns no row, so the computed hash is compared against an
                    // empty string.
                    string sqlPass = res != null ? res.ToString() : "";
                    dbConnection.Close();

                    // The comparison is ordinal and case-sensitive, so the stored hash must use
                    // the same letter case that Crypto.SHA1 produces.
                    if (hashPass == sqlPass)
                        return true;
                    return false;
                }
            }
        }

        // Overeni roli uzivatele
        // 1 - obyc. uzivatel
        // 2 - obyc. uzivatel + moznost provadet cviceni (prava k ovladani pristroju)
        // 3 - admin
        public bool checkRole(string Name, int NeedRole)
        {
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT Role FROM Uzivatele WHERE Name = @Name", dbConnection))
                {
                    cmd.Parameters.AddWithValue("@Name", Name);
                    // Convert.ToInt32 turns a missing row (null) into 0, so an unknown name passes
                    // only when NeedRole is 0 or less.
                    int UserRole = Convert.ToInt32(cmd.ExecuteScalar());
                    dbConnection.Close();

                    // Roles are cumulative: a user with role 3 passes the checks for 1, 2 and 3.
                    if (UserRole >= NeedRole)
                        return true;
                    return false;
                }
            }
        }

        // Poskytne seznam vsech uzivatelu v databazi
        public List<KeyValuePair<int, string>> getUsers()
        {
            List<KeyValuePair<int, string>> ret = new List<KeyValuePair<int, string>>();
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT * FROM Uzivatele", dbConnection))
                {
                    using (IDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Each row becomes a (UserID, Name) pair; the query has no ORDER BY,
                            // so the list keeps whatever order the server returns.
                            ret.Add(new KeyValuePair<int, string>(Convert.ToInt32(reader["UserID"]), Convert.ToString(reader["Name"])));
                        }
                    }
                }
            }
            return ret;
        }

        // Prida noveho uzivatele do databaze
        // vrati ID noveho uzivatele, nebo chybovou zpravu
        public string addUser(string Name, string Pass, int Role)
        {
              using (SqlConnection dbConnection = createConnection())
              {
                  dbConnection.Open();
                  // The insert below runs only when this lookup finds no user with the same name.
                  using (SqlCommand cmd = new SqlCommand("SELECT UserID FROM Uzivatele WHERE Name = @Name", dbConnection))
                  {
                      cmd.Parameters.AddWithValue("@Name", Name);
                      object res = cmd.ExecuteScalar();
                      dbConnection.Close();
                      if (res != null)//ano = na serveru je neco
                      {
                          return "Chyba: uživatel s tímto jménem již existuje.";
                      }
                      // The connection was closed after the lookup, so it is reopened for the
                      // insert.
                      dbConnection.Open();
                      // OUTPUT INSERTED.UserID makes ExecuteScalar return the identity assigned to
                      // the new row.
                      using (SqlCommand cmd2 = new SqlCommand("INSERT INTO Uzivatele (Name, Pass, Role) output INSERTED.UserID VALUES (@Name, @Pass, @Role)", dbConnection))
                      {
                          // Hashed exactly as in checkLogin, so the new user can log in with Pass.
                          string hashPass = Crypto.SHA1(Pass+salt);
                          cmd2.Parameters.AddWithValue("@Name", Name);
                          cmd2.Parameters.AddWithValue("@Pass",hashPass);
                          cmd2.Parameters.AddWithValue("@Role", Role);
                          int newId = (int)cmd2.ExecuteScalar();
                          dbConnection.Close();
                          if (newId > 0)//ano = se neco podarilo
                          {
                              // This needs a live HTTP request, because the host name for the mail
                              // comes from HttpContext.Current.
                              string domain = System.Web.HttpContext.Current.Request.Url.Host;
                              // Name is used as the recipient address; a mail failure does not
                              // change the result, since class_mail.sendMail catches
                              // SmtpException.
                              class_mail.sendMail(Name,
                                  "Byl vytvořen účet",
                                  "Pro vaši e-mailovou adresu byl vytvořen účet. \n" +
                                  "Nyní se můžete přihlásit na adrese " + domain + " s těmito údaji: \n" +
                                  "E-mail: "+ Name +"\n"+
                                  "Heslo:" + Pass);
                              // Success and failure share the string return type and differ only
                              // by the "Chyba:" prefix.
                              return newId.ToString();
                          }
                          return "Chyba: Uřivatele se nepodařilo přidat.";
                      }
                  }
              }
        }

        // Prida nove cviceni (pridelovani uzivatelu do cviceni se deje cez metodu bookUser)
        public string addLab(DateTime start, DateTime end)
        {
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                // Rejects any overlap with an existing slot, bounds included: an existing slot
                // contains the new start, contains the new end, or lies inside the new range.
                // Example: an existing 10:00–12:00 blocks a new 11:00–13:00 (first test) and
                // 9:00–13:00 (third test). It also blocks 12:00–13:00, because EndTime >=
                // @StartTime holds at equality.
                using (SqlCommand cmd = new SqlCommand("SELECT MereniID FROM Casy WHERE (StartTime <= @StartTime AND EndTime >= @StartTime) OR (StartTime <= @EndTime AND EndTime >= @EndTime) OR (StartTime >= @StartTime AND EndTime <= @EndTime)", dbConnection))
                {
                    cmd.Parameters.AddWithValue("@StartTime", start);
                    cmd.Parameters.AddWithValue("@EndTime", end);
                    object res = cmd.ExecuteScalar();
                    dbConnection.Close();
                    if (res != null)//ano = na serveru je neco
                    {
                        return "Chyba: Cvičení v tomto čase již existuje.";
                    }
                    dbConnection.Open();
                    // OUTPUT INSERTED.MereniID returns the new slot id, which is sent back as a
                    // string.
                    using (SqlCommand cmd2 = new SqlCommand("INSERT INTO Casy (StartTime, EndTime) output INSERTED.MereniID VALUES (@StartTime, @EndTime)", dbConnection))
                    {
                        cmd2.Parameters.AddWithValue("@StartTime", start);
                        cmd2.Parameters.AddWithValue("@EndTime", end);
                        int newId = (int)cmd2.ExecuteScalar();
                        dbConnection.Close();
                        if (newId > 0) //ano = se neco podarilo
                            return newId.ToString();
                        return "Chyba: Cvičení se nepodařilo přidat.";
                    }
                }
            }
        }

        /// <summary>
        /// Returns the slot's StartTime, or new DateTime() (DateTime.MinValue) when no slot has
        /// this id. The value is turned into a string and parsed back, both times with the current
        /// culture settings.
        /// </summary>
        public DateTime getStartTime(int MereniID)
        {
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT StartTime FROM Casy WHERE MereniID = @MereniID", dbConnection))
                {
                    cmd.Parameters.AddWithValue("@MereniID", MereniID);
                    string res = cmd.ExecuteScalar()?.ToString();
                    dbConnection.Close();
                    if (res != null)
                        return Convert.ToDateTime(res);
                    return new DateTime();
                }
            }
        }

        /// <summary>
        /// This is the same lookup as getStartTime, but for EndTime, and it gives the same MinValue
        /// result for an unknown id.
        /// </summary>
        public DateTime getEndTime(int MereniID)
        {
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT EndTime FROM Casy WHERE MereniID = @MereniID", dbConnection))
                {
                    cmd.Parameters.AddWithValue("@MereniID", MereniID);
                    string res = cmd.ExecuteScalar()?.ToString();
                    dbConnection.Close();
                    if (res != null)
                        return Convert.ToDateTime(res);
                    return new DateTime();
                }
            }
        }

        // Poskytne seznam vsech cviceni v databazi
        public List<oneLab> getLabs()
        {
            using (SqlConnection dbConnection = createConnection())
            {
                List<oneLab> ret = new List<oneLab>();
                dbConnection.Open();
                // The LEFT JOIN keeps slots with no booked user; for those rows the user columns
                // come back as DBNull.
                using (SqlCommand cmd = new SqlCommand("SELECT * FROM Casy as c LEFT JOIN Uzivatele as u ON c.UzivatelID = u.UserID", dbConnection))
                {
                    using (IDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                           oneLab lab = new oneLab();
                           lab.MereniID = Convert.ToInt32(reader["MereniID"]);
                           lab.startTime = Convert.ToDateTime(reader["StartTime"]);
                           lab.endTime = Convert.ToDateTime(reader["EndTime"]);
                           
                           int UserID = 0;
                           // DBNull turns into an empty string, which TryParse rejects, so
                           // lab.user is set only for booked slots.
                           if (int.TryParse(reader["UserID"].ToString(), out UserID))
                           {
                               lab.user = new KeyValuePair<int, string>(Convert.ToInt32(reader["UserID"]), Convert.ToString(reader["Name"]));
                           }

                           ret.Add(lab);
                        }
                    }
                }
                return ret;
            }
        }

        // Poskytne cas zacatku, cas konce a jmeno uzivatele nejblizsiho nasledujiciho cviceni.
        // Pokud zadne dalsi cviceni neexistuje, vrati prazdny seznam.
        public List<string> getNextLab(DateTime Now)
        {
            List<string> ret = new List<string>();
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                // Only slots that start strictly after Now qualify, so a slot already running is
                // skipped; ordering by StartTime picks the earliest of the rest.
                using (SqlCommand cmd = new SqlCommand("SELECT TOP 1 c.StartTime, c.EndTime, u.Name FROM Casy as c LEFT JOIN Uzivatele as u ON c.UzivatelID = u.UserID WHERE c.StartTime > @CurrentTime ORDER BY c.StartTime ASC", dbConnection))
                {
                    cmd.Parameters.AddWithValue("@CurrentTime", Now);
                    SqlDataReader reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        reader.Read();
                        // Values are added in the order start, end, user name; an unbooked slot
                        // gives an empty name, because Convert.ToString turns DBNull into an empty
                        // string.
                        ret.Add(Convert.ToString(reader[0]));
                        ret.Add(Convert.ToString(reader[1]));
                        ret.Add(Convert.ToString(reader[2]));
                    }
                }
                dbConnection.Close();
            }
            return ret;
        }

        /// <summary>
        /// Assigns UserID to slot MereniID, replacing any earlier booking, and mails the user if
        /// sendMail is true. StartTime and EndTime are used only as text in that mail. Returns "ok"
        /// or a "Chyba:" message.
        /// </summary>
        public string bookUser(int MereniID, int UserID, bool sendMail, string mail, string StartTime, string EndTime)
        {
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                using (SqlCommand cmd = new SqlCommand("UPDATE Casy SET UzivatelID = @UserID output INSERTED.MereniID WHERE MereniID = @MereniID", dbConnection))
                {
                    cmd.Parameters.AddWithValue("@MereniID", MereniID);
                    cmd.Parameters.AddWithValue("@UserID", UserID);
                    // OUTPUT INSERTED.MereniID yields a row only when a slot with that id exists,
                    // so null means nothing was updated.
                    object ret = cmd.ExecuteScalar();
                    dbConnection.Close();
                    if(ret != null)
                    {
                        if (sendMail)
                        {
                            // As in addUser, the host name for the mail requires a current HTTP
                            // request.
                            string domain = System.Web.HttpContext.Current.Request.Url.Host;
                            class_mail.sendMail(mail,
                                    "Máte naplánováno nové měření.",
                                    "Máte naplánováno nové měření. V " + StartTime + " - " + EndTime + ". V tento čas se přihlašte pod svým účtem na adrese: " + domain);
                        }
                        return "ok";
                    }
                    return "Chyba: Cvičení se nepodařilo přiřadit.";
                }
            }
        }

        // Smaze uzivatele s danym ID z databaze
        public bool deleteUser(int UserID)
        {
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                // OUTPUT DELETED.UserID returns the id only if a row was removed, which gives the
                // true/false result.
                using (SqlCommand cmd = new SqlCommand("DELETE FROM Uzivatele output DELETED.UserID WHERE UserID = @UserID", dbConnection))
                {
                    cmd.Parameters.AddWithValue("@UserID", UserID);
                    object ret = cmd.ExecuteScalar();
                    dbConnection.Close();
                    if (ret != null)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        // Smaze cviceni s danym ID z databaze
        public bool deleteLab(int MereniID)
        {
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                // Same pattern as deleteUser: a returned MereniID means the slot existed and was
                // deleted.
                using (SqlCommand cmd = new SqlCommand("DELETE FROM Casy output DELETED.MereniID WHERE MereniID = @MereniID", dbConnection))
                {
                    cmd.Parameters.AddWithValue("@MereniID", MereniID);
                    object ret = cmd.ExecuteScalar();
                    dbConnection.Close();
                    if (ret != null)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any user with role 3 exists in Uzivatele.
        /// </summary>
        public bool checkInstall()
        {
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT * FROM Uzivatele WHERE Role = '3'", dbConnection))
                {
                    object ret = cmd.ExecuteScalar();
                    dbConnection.Close();
                    if(ret != null)
                        return true;
                    return false;
                }
                    
            }
        }

        /// <summary>
        /// Records UserName and Now as the current heartbeat in two Utils rows, HeartBeatName and
        /// HeartBeatTime, creating them on first use. Returns true when the write reports a row id.
        /// </summary>
        public bool heartBeat(string UserName, DateTime Now)
        {
            bool inDB = false;
            string sql = "";

            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                // Only the HeartBeatName row is checked. The INSERT branch creates both rows in
                // one statement, and the UPDATE branch assumes both already exist.
                using (SqlCommand cmd = new SqlCommand("SELECT * FROM Utils WHERE OptionName = 'HeartBeatName'", dbConnection))
                {
                    object ret = cmd.ExecuteScalar();
                    if (ret != null)
                        inDB = true;
                    else
                        inDB = false;
                }

                if(inDB)
                {
                    // Both statements run in one batch; ExecuteScalar returns the Id from the
                    // first UPDATE's OUTPUT, so the result reflects only the name row.
                    sql = "UPDATE Utils SET OptionValue = @UserName OUTPUT INSERTED.Id WHERE OptionName = 'HeartBeatName';"+
                        "UPDATE Utils SET OptionValue = @Time WHERE OptionName = 'HeartBeatTime';"
                        ;
                }else
                {
                    // One INSERT adds both rows, and ExecuteScalar returns the Id of the first row
                    // it outputs.
                    sql = "INSERT INTO Utils (OptionName, OptionValue) output INSERTED.Id VALUES ('HeartBeatName', @UserName), ('HeartBeatTime', @Time)";
                }
                
                //Nekdo je pripojen
                using (SqlCommand cmd = new SqlCommand(sql, dbConnection))
                   {
                    cmd.Parameters.AddWithValue("@UserName", UserName);
                    // The time is stored as text in the current culture's format, and checkOccupy
                    // parses it back with Convert.ToDateTime.
                    cmd.Parameters.AddWithValue("@Time", Convert.ToString(Now));
                    object ret = cmd.ExecuteScalar();
                    dbConnection.Close();
                    if (ret != null)
                        return true;
                    return false;
                   }
            }
        }

        /// <summary>
        /// Returns the heartbeat user name if the last heartbeat is less than one minute older than
        /// Now, and an empty string otherwise.
        /// </summary>
        public string checkOccupy(DateTime Now)
        {
            string ret = "";
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                // Sorting by OptionName puts HeartBeatName before HeartBeatTime, so the first row
                // read holds the name and the second holds the time.
                using (SqlCommand cmd = new SqlCommand("SELECT OptionValue FROM Utils WHERE OptionName = 'HeartBeatTime' OR OptionName = 'HeartBeatName' ORDER BY OptionName", dbConnection))
                {
                    SqlDataReader reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        reader.Read();
                        ret = Convert.ToString(reader[0]);
                        reader.Read();
                        // Example: a heartbeat at 10:00:00 keeps the name for Now up to 10:00:59.
                        // At 10:01:00 the test 10:01:00 > 10:01:00 fails and the result is
                        // cleared.
                        if (Convert.ToDateTime(reader[0]).AddMinutes(1) > Now)
                        {
                            //prihlaseny de facto
                        }else
                        {
                            ret = "";
                        }
                    }
                    else
                    {
                        ret = "";
                    }
                }

                dbConnection.Close();
            }
            return ret;
        }

        /// <summary>
        /// Creates a new random number, stores it as the Nonce row in Utils (creating the row on
        /// first use) and returns it. Returns an empty string if the write reports no id.
        /// </summary>
        public string setNonce()
        {
            bool inDB = false;
            string sql = "";
            byte[] randomBytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            // The 32-bit random value modulo 99000, plus 999, gives a number from 999 to 99998.
            // For example, 100000 % 99000 = 1000, which gives 1999.
            string ranStr = Convert.ToString(999 + (int)(BitConverter.ToUInt32(randomBytes, 0) % (99999 - 999)));
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT * FROM Utils WHERE OptionName = 'Nonce'", dbConnection))
                {
                    object ret = cmd.ExecuteScalar();
                    if (ret != null)
                        inDB = true;
                    else
                        inDB = false;
                }

                if (inDB)
                {
                    sql = "UPDATE Utils SET OptionValue = @Nonce OUTPUT INSERTED.Id WHERE OptionName = 'Nonce'";
                }
                else
                {
                    sql = "INSERT INTO Utils (OptionName, OptionValue) output INSERTED.Id VALUES ('Nonce', @Nonce)";
                }

                using (SqlCommand cmd = new SqlCommand(sql, dbConnection))
                {
                    cmd.Parameters.AddWithValue("@Nonce", ranStr);
                    // OUTPUT INSERTED.Id returns the row id in both the UPDATE and the INSERT
                    // branch, so ranStr is returned only when the row was written.
                    object ret = cmd.ExecuteScalar();
                    dbConnection.Close();
                    if (ret != null)
                        return ranStr;
                    return "";
                }
            }
        }

        /// <summary>
        /// Reads back the value last stored by setNonce, or an empty string when no Nonce row
        /// exists.
        /// </summary>
        public string getNonce()
        {
            string ret = "";
            using (SqlConnection dbConnection = createConnection())
            {
                dbConnection.Open();
                using (SqlCommand cmd = new SqlCommand("SELECT OptionValue FROM Utils WHERE OptionName = 'Nonce'", dbConnection))
                {
                    SqlDataReader reader = cmd.ExecuteReader();

                    if (reader.HasRows)
                    {
                        reader.Read();
                        // Spaces are removed from the stored value, so any padding in the stored
                        // text does not reach the caller.
                        ret = Convert.ToString(reader[0]).Replace(" ", "");
                        reader.Read();
                    }
                    else
                    {
                        ret = "";
                    }
                }

                dbConnection.Close();
            }
            return ret;
        }
    }
}
