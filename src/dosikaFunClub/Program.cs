/*
 * Handles one incoming SMS passed on the command line as sender number, shortcode and message
 * words, and answers it according to the sender's keyword and subscription rows in the database.
 * Main normalises the numbers, registers unknown senders, matches the first word against keywords,
 * negative words and subkeywords, then subscribes, unsubscribes, reactivates or just replies.
 * Every database step goes through executedb, which returns one scalar as text for selects,
 * "InsertSuccess" for inserts and updates, and "error" on failure, so callers treat "error" or ""
 * as "no row". Replies are queued as rows in an outgoing message table by sendmessage, and failed
 * queue inserts are appended to a daily log file by writeError and createLogFile.
 */
using System;
using System.Data.OleDb;

namespace dosikaFunClub
{
    class Program
    {


        /// <summary>
        /// Expects args as sender, shortcode, then message words. Any exception ends processing
        /// silently, and every path waits for one console line before the process exits.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // With fewer than two arguments this throws, the outer catch swallows it and
                // nothing is sent.
                string sender = args[0];
                string shortcode = args[1];

                // Shortcodes shorter than five characters skip all processing.
                if (shortcode.Length >= 5)
                {
                    if (shortcode.Length > 5)
                    {
                        // Keeps only the last five characters, e.g. "1234567" becomes "34567".
                        shortcode = shortcode.Substring(shortcode.Length - Math.Min(5, shortcode.Length));
                    }

                    string servicetype = "";

                    if (args.Length >= 3)
                    {
                        servicetype = args[2].Trim().ToLowerInvariant();
                    }
                    else
                    {
                        servicetype = "";
                    }

                    string subkw = "";

                    // A message whose first word starts with "id:" gets no reply and no database
                    // access.
                    if (servicetype.StartsWith("id:"))
                    {
                        Console.ReadLine();
                        return;
                    }

                    // Keeps the last nine characters and prefixes "+254", so a ten-digit number
                    // starting with 0 loses that 0; shorter input is kept whole.
                    string sender9Digits = sender.Substring(sender.Length - Math.Min(9, sender.Length));

                    sender = "+254" + sender9Digits;
                    // Shortcodes are looked up in the database with a leading "+"; sendmessage
                    // strips it again for the outgoing row.
                    shortcode = "+" + shortcode;

                    string origMsg = "";
                    // Includes the sender and shortcode arguments as well, so the message words
                    // begin at the third token; each token gets a trailing space.
                    for (int c = 0; c <= args.Length - 1; c++)
                    {
                        origMsg = origMsg + args[c].Trim().ToLowerInvariant() + " ";
                    }

                    // A sender with no message words gets the menu only.
                    if (servicetype.Length == 0)
                    {
                        string menu = "Kestrel Mobile SMS menu. For details about Dosika reply with letter D: To subscribe Reply with R: other services reply with X. Customer Care Lines 0700000000/1";
                        sendmessage(shortcode, sender, menu, shortcode);
                        Console.ReadLine();
                        return;
                    }

                    // Up to three characters used as a LIKE prefix: "dosika" gives "dos%", while a
                    // one-letter reply such as "d" gives "d%", matching any keyword starting with
                    // d.
                    string firstLetters = servicetype.Substring(0, Math.Min(3, servicetype.Length));

                    // An empty result or "error" means the number is not registered, so a userr
                    // row is inserted before any subscription query relies on it.
                    string result = executedb("select id from userr where numberr = ?", sender);

                    // insert user if number not reg'd
                    if (result.Trim().Equals("error") || result.Trim().Equals(""))
                    {
                        executedb("insert into userr(numberr) values (?)", sender);

                    }

                    // ExecuteScalar yields only the first row, so if several keywords share the
                    // prefix just one id is used.
                    string first3Kw = executedb("select id from keywords where keyword like ?;", firstLetters + "%");
                    string dosikaKw = executedb("select id from keywords where keyword like 'Dosika';");

                    // check for keyword
                    if (first3Kw.Trim().Equals("error") || first3Kw.Trim().Equals(""))
                    {
                        // check for negative keyword
                        string negWord = executedb("select id from negative_words where word=?;", servicetype);
                        // Sets status 0 on every subscription of this user on this shortcode,
                        // whatever the keyword.
                        if (!negWord.Trim().Equals("error") && !negWord.Trim().Equals(""))
                        {
                            executedb("update subscription set status='0' where user_id=(select id from userr where numberr = ?) and short_id=(select id from shortcodes where shortcode = ?);", sender, shortcode);

                            sendmessage(shortcode, sender, "You have successfully unsubscribed from our services. Thanks for your participation. To resubscribe Sms Dosika to " + shortcode.Replace("+", "").Trim() + ".C/L0700000000/1", shortcode);
                        }
                        else
                        {
                            // Only reached when the first word matched neither a keyword nor a
                            // negative word.
                            string subKw = executedb("select id from subkeywords where subkeyword like ?;", firstLetters + "%");
                            if (!subKw.Trim().Equals("error") && !subKw.Trim().Equals(""))
                            {
                                // type_id 0 selects the subkeyword reply, as opposed to type_id 1
                                // used with keyword ids below.
                                string reply = executedb("select message from autoreplymessage where kw_id = ? and scenario = 'participate' and type_id = 0;", subKw);
                                sendmessage(shortcode, sender, reply, shortcode);
                            }
                            else
                            {
                                sendmessage(shortcode, sender, "Dosika fun club encourages you to play our brain quiz and win Kshs 250.00 of Airtime. " + "C/L0700000000/1", shortcode);
                            }
                           
                        }

                    }
                    else
                    {
                        // Set when any argument is an exact negative word; the check runs before
                        // any subscription change.
                        bool foundWord = false;
                        try
                        {
                            // Checks every raw argument, including the sender and shortcode ones,
                            // untrimmed and in their original case.
                            for (int c = 0; c <= args.Length - 1; c++)
                            {
                                string negWord = executedb("select id from negative_words where word=?;", args[c]);
                                if (!negWord.Trim().Equals("error") && !negWord.Trim().Equals(""))
                                {
                                    foundWord = true;
                                }
                            }

                            if (foundWord)
                            {
                                // Only the Dosika subscription is switched off, unlike the
                                // unsubscribe in the no-keyword branch.
                                executedb("update subscription set status='0' where (kw_id=? AND user_id=(select id from userr where numberr = ?) AND short_id=(select id from shortcodes where shortcode = ?));", dosikaKw, sender, shortcode);
                                // The leave message is read for kw_id 1, not for dosikaKw.
                                string reply = executedb("select message from autoreplymessage where kw_id = '1' and scenario = 'Leave' and type_id = 1;");
                                sendmessage(shortcode, sender, reply, shortcode);
                            }
                            else
                            {

                                // Status comes back as text; "" means this user has no Dosika
                                // subscription row on this shortcode.
                                string subscriptionStatus = executedb("select status from subscription where user_id = (select id from userr where numberr=?) AND kw_id = ? and short_id = (select id from shortcodes where shortcode = ?);", sender, dosikaKw, shortcode);

                                if (subscriptionStatus.Trim().Equals("error") || subscriptionStatus.Trim().Equals(""))
                                {
                                    // Compares ids as strings; only the keyword that resolves to
                                    // the Dosika id may create a subscription.
                                    if (first3Kw.Equals(dosikaKw))
                                    {
                                        // More than three tokens means a fourth word, which is
                                        // read from args[3]. If an argument is empty or contains
                                        // spaces, token and argument counts differ; a missing
                                        // args[3] throws, the catch around the keyword branch
                                        // swallows it and nothing is sent.
                                        string[] tk = origMsg.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                                        if (tk.Length > 3)
                                        {
                                            subkw = args[3].Trim().ToLowerInvariant();
                                        }
                                        else
                                        {
                                            subkw = "";
                                        }

                                        try
                                        {
                                            // Both branches insert the same row, since first3Kw
                                            // equals dosikaKw here.
                                            if (subkw != "")
                                            {

                                                executedb("insert into subscription (kw_id, user_id, short_id, status) values (?, (select id from userr where numberr = ?), (select id from shortcodes where shortcode = ?), 1);", dosikaKw, sender, shortcode);
                                                // Flag 1 in dosika_reg marks a first registration; a
                                                // rejoin below writes flag 0.
                                                executedb("insert into dosika_reg (date, shortcode, number, flag) values ({fn NOW()}, ?, ?, 1);", shortcode, sender);

                                                string reply = executedb("select message from autoreplymessage where kw_id = ? and scenario = 'Entry' and type_id = 1;", dosikaKw);
                                                sendmessage(shortcode, sender, reply, shortcode);

                                            }
                                            else
                                            {

                                                executedb("insert into subscription (kw_id, user_id, short_id, status) values (?, (select id from userr where numberr = ?), (select id from shortcodes where shortcode = ?), 1);", first3Kw, sender, shortcode);
                                                executedb("insert into dosika_reg (date, shortcode, number, flag) values ({fn NOW()}, ?, ?, 1);", shortcode, sender);

                                                string reply = executedb("select message from autoreplymessage where kw_id = ? and scenario = 'Entry' and type_id = 1;", first3Kw);
                                                sendmessage(shortcode, sender, reply, shortcode);
                                            }
                                        }
                                        catch
                                        {

                                            // Repeats the subscription, registration and reply
                                            // with first3Kw if the block above throws.
                                            executedb("insert into subscription (kw_id, user_id, short_id, status) values (?, (select id from userr where numberr = ?), (select id from shortcodes where shortcode = ?), 1);", first3Kw, sender, shortcode);
                                            executedb("insert into dosika_reg (date, shortcode, number, flag) values ({fn NOW()}, ?, ?, 1);", shortcode, sender);

                                            string reply = executedb("select message from autoreplymessage where kw_id = ? and scenario = 'Entry' and type_id = 1;", first3Kw);
                                            sendmessage(shortcode, sender, reply, shortcode);
                                        }
                                    }
                                    else
                                    {
                                        sendmessage(shortcode, sender, "Sms Dosika to " + shortcode.Replace("+", "").Trim() + " to become a member of the Dosika fun club and participate in our daily activities. " + "C/L0700000000/1", shortcode);

                                    }

                                }
                                else
                                {

                                    // Status "0" means the user left earlier; only the Dosika
                                    // keyword reactivates the existing row instead of inserting a
                                    // new one.
                                    if (subscriptionStatus.Trim().Equals("0"))
                                    {
                                        if (first3Kw.Equals(dosikaKw))
                                        {
                                            executedb("update subscription set status='1' where (kw_id=? AND user_id=(select id from userr where numberr = ?) AND short_id=(select id from shortcodes where shortcode = ?));", dosikaKw, sender, shortcode);

                                            executedb("insert into dosika_reg (date, shortcode, number, flag) values ({fn NOW()}, ?, ?, 0);", shortcode, sender);
                                            string reply = executedb("select message from autoreplymessage where kw_id = ? and scenario = 'Entry' and type_id = 1;", dosikaKw);
                                            sendmessage(shortcode, sender, reply, shortcode);
                                        }
                                        else
                                        {
                                            sendmessage(shortcode, sender, "Sms Dosika to " + shortcode.Replace("+", "").Trim() + " to become a member of the Dosika fun club and participate in our daily activities. " + "C/L0700000000/1", shortcode);
                                        }

                                    }
                                    else if (subscriptionStatus.Trim().Equals("1"))
                                    {
                                        // Same fourth-word extraction as for new subscribers, with
                                        // the same behaviour when args[3] is missing.
                                        string[] tk = origMsg.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                                        if (tk.Length > 3)
                                        {
                                            subkw = args[3].Trim().ToLowerInvariant();
                                        }
                                        else
                                        {
                                            subkw = "";
                                        }

                                        try
                                        {
                                            if (subkw != "")
                                            {
                                                // Exact match here, while the no-keyword branch
                                                // matched subkeywords by prefix.
                                                string subKw = executedb("select id from subkeywords where subkeyword=?;", subkw);
                                                if (!subKw.Trim().Equals("error") && !subKw.Trim().Equals(""))
                                                {
                                                    // The subquery looks the subkeyword id up again
                                                    // rather than using subKw.
                                                    string reply = executedb("select message from autoreplymessage where kw_id = (select id from subkeywords where subkeyword=?) and scenario = 'participate' and type_id = 0;", subkw);
                                                    sendmessage(shortcode, sender, reply, shortcode);
                                                }
                                                else
                                                {
                                                    // An unknown subkeyword falls back to the keyword's
                                                    // own participate reply.
                                                    string reply = executedb("select message from autoreplymessage where kw_id = ? and scenario = 'participate' and type_id = 1;", first3Kw);
                                                    sendmessage(shortcode, sender, reply, shortcode);

                                                }

                                            }
                                            else
                                            {
                                                string reply = executedb("select message from autoreplymessage where kw_id = ? and scenario = 'participate' and type_id = 1;", first3Kw);
                                                sendmessage(shortcode, sender, reply, shortcode);
                                            }

                                        }
                                        catch
                                        {
                                            string reply = executedb("select message from autoreplymessage where kw_id = ? and scenario = 'participate' and type_id = 1;", first3Kw);
                                            sendmessage(shortcode, sender, reply, shortcode);

                                        }
                                    }
                                    else
                                    {
                                        // Any status other than "0" or "1" gets the join prompt.
                                        sendmessage(shortcode, sender, "Sms Dosika to " + shortcode.Replace("+", "").Trim() + " to become a member of the fun club and participate in our daily activities. " + "C/L0700000000/1", shortcode);
                                    }
                                }

                            }
                        }
                        catch
                        {
                        }


                    }

                }




            }
            catch
            {
            }

            Console.ReadLine();
        }
        /// <summary>
        /// Runs one parameterised statement on a new connection from the "Subscription" connection
        /// string and reports the outcome as a string. Statements are told apart by their leading
        /// word, so queries must start with lowercase "select", "insert" or "update".
        /// </summary>
        private static string executedb(string SQL, params object[] values)
        {

            try
            {
                OleDbConnection Conn = new OleDbConnection(System.Configuration.ConfigurationManager.ConnectionStrings["Subscription"].ConnectionString);
                OleDbCommand Cmd = new OleDbCommand(SQL, Conn);
                foreach (object value in values)
                {
                    // OleDb binds "?" placeholders by position, so values must be passed in the
                    // order the placeholders appear; null becomes DBNull.
                    Cmd.Parameters.AddWithValue("?", value ?? DBNull.Value);
                }
                OleDbDataAdapter Adp = new OleDbDataAdapter(Cmd);

                Conn.Open();

                if (SQL.StartsWith("select"))
                {
                    string retStr = "";
                    try
                    {
                        if (Conn.State.ToString() == "Open")
                        {
                            // Concatenation turns a null result (no row) and DBNull into "", so
                            // callers cannot tell an empty column from a missing row.
                            retStr = retStr + Cmd.ExecuteScalar();
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed query yields "error", which callers handle like "no row".
                        retStr = "error";
                    }
                    Conn.Close();
                    Adp.Dispose();
                    return retStr;
                }
                else if (SQL.StartsWith("insert") | SQL.StartsWith("update"))
                {
                    string retStr = "";

                    try
                    {

                        Cmd.ExecuteNonQuery();
                        // Callers compare against this exact text to detect success.
                        retStr = "InsertSuccess";
                    }
                    catch (Exception ee)
                    {
                        // Write failures are printed to the console before the caller sees
                        // "error".
                        Console.WriteLine(ee.Message);
                        retStr = "error";
                    }

                    Conn.Close();
                    Adp.Dispose();
                    return retStr;
                }
                else
                {
                    // Statements with any other leading word are never executed.
                    Conn.Close();
                    Adp.Dispose();
                    return "error";
                }
            }
            catch (Exception r)
            {
                // Reached when the connection string cannot be read or the connection cannot be
                // opened.
                return "error";
            }
        }
        /// <summary>
        /// Queues a reply rather than sending it: the row carries the shortcode without "+" as
        /// sender, status 'send', flag '1' and the current local time as scheduledtime.
        /// </summary>
        private static void sendmessage(string shortcode, string recipient, string message, string servicetype)
        {
            // Formatted as text so it can be bound like the other positional values.
            string scheduledtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            string insertResult = executedb("insert into ozekimessageout (sender,receiver,msg,status,flag,scheduledtime,keyword) values (?,?,?,'send','1',?,'0')", shortcode.Replace("+", "").Trim(), recipient.Trim(), message, scheduledtime);

            // Anything other than "InsertSuccess" (in practice "error") is logged to the daily
            // file.
            if (!insertResult.Equals("InsertSuccess"))
            {
                writeError(insertResult);
            }
      
        }

        /// <summary>
        /// Ensures the directory and today's log file exist; returns 1 only when it created the
        /// file, and 0 when the file already existed.
        /// </summary>
        public static int createLogFile()
        {

            int fileCreated = 0;

            string currDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The first ten characters are the yyyy-MM-dd date, so removing dashes gives an
            // eight-digit yyyyMMdd file name.
            string fileName = currDate.Substring(0, 10).Replace("-", "");
            string path = @"C:\kestrel";
            int createD = 1;

            // createD ends as 0 on both paths, so the file check below always runs once the
            // directory exists.
            if (System.IO.Directory.Exists(path))
            {
                createD = 0;
            }
            else
            {
                System.IO.Directory.CreateDirectory(path);
                createD = 0;
            }

            if (createD == 0)
            {
                string filepath = @"C:\kestrel\" + fileName + ".txt";

                if (!System.IO.File.Exists(filepath))
                {
                    System.IO.File.Create(filepath).Close();
                    fileCreated = 1;

                }
                else
                {
                    fileCreated = 0;

                }

            }

            return fileCreated;

        }
        /// <summary>
        /// Appends one line to today's log file, creating the directory and file first when the
        /// file is missing.
        /// </summary>
        private static void writeError(string errMsg)
        {


            string currDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Derives the same yyyyMMdd file name as createLogFile, so both refer to one file per
            // day.
            string fileName = currDate.Substring(0, 10).Replace("-", "");

            string filepath = @"C:\kestrel\" + fileName + ".txt";

            if (System.IO.File.Exists(filepath))
            {
                System.IO.TextWriter tsw = new System.IO.StreamWriter(filepath, true);
                // Each line is the full timestamp, a dash, then the message.
                tsw.WriteLine(currDate + "-" + errMsg);
                tsw.Close();
            }
            else
            {
                createLogFile();
                System.IO.TextWriter tsw = new System.IO.StreamWriter(filepath, true);
                tsw.WriteLine(currDate + "-" + errMsg);
                tsw.Close();

            }


        }

    }


    

}
