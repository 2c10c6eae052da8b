/*
 * Runs the built console program as a child process, the way the gateway would, passing a sender
 * number, a shortcode and the message words as arguments, then checks over ODBC what the program
 * wrote: outgoing replies, users, subscription statuses and registration flags. The program's
 * folder and config are found from the test assembly's own output folder, so both must be built
 * with the same configuration and target. Each instance draws a random sender, so rows from other
 * tests or earlier runs are unlikely to match. Sql opens a new connection for every query.
 */
using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace dosikaFunClub.Tests
{
    // Each test runs the built program as the SMS gateway does, against the database db/setup.sh made,
    // with a sender number of its own, and reads the rows the program wrote.
    public class ProgramTests
    {
        /// <summary>
        /// AppContext.BaseDirectory is
        /// tests/dosikaFunClub.Tests/bin/&lt;configuration&gt;/&lt;framework&gt;, so Parent.Name is
        /// the configuration and Name is the framework.
        /// </summary>
        static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
        /// <summary>
        /// Five levels up from the framework folder reach the folder holding tests and src; the
        /// same configuration and framework folders are then added under src/dosikaFunClub/bin.
        /// </summary>
        static readonly string ProgramDir = Path.GetFullPath(Path.Combine(Output.FullName, "../../../../../src/dosikaFunClub/bin", Output.Parent.Name, Output.Name));
        /// <summary>
        /// Single throws unless the program's config has exactly one add element, and the tests
        /// reuse its connection string.
        /// </summary>
        static readonly string Connection = XDocument.Load(Path.Combine(ProgramDir, "dosikaFunClub.dll.config")).Descendants("add").Single().Attribute("connectionString").Value;

        // the last 9 digits of a new sender; the program stores it as +254 and these
        readonly string number = "7" + Random.Shared.Next(10000000, 100000000);

        string Receiver => "+254" + number;

        static void RunFrom(string programDir, string workDir, params string[] args)
        {
            // Standard input is redirected and then closed at once, so a read by the program gets
            // end of input instead of waiting on the test.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workDir, RedirectStandardInput = true };
            start.ArgumentList.Add(Path.Combine(programDir, "dosikaFunClub.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start);
            process.StandardInput.Close();
            // Waiting for exit means the program's rows are written before any assertion queries
            // them.
            process.WaitForExit();
        }

        /// <summary>
        /// Sends the sender in local form, 0 followed by the nine digits, to shortcode 22555; the
        /// test below uses the 254 and +22555 forms instead.
        /// </summary>
        void Send(params string[] words) => RunFrom(ProgramDir, "", new[] { "0" + number, "22555" }.Concat(words).ToArray());

        static string Sql(string sql, params object[] values)
        {
            using var conn = new OdbcConnection(Connection);
            using var cmd = new OdbcCommand(sql, conn);
            foreach (object value in values)
            {
                // ODBC binds parameters by position, so values must come in the same order as the
                // question marks.
                cmd.Parameters.AddWithValue("?", value);
            }
            conn.Open();
            // Concatenating with "" turns a null or DBNull result into "", so a missing row and an
            // empty value both read as "", while count queries give "0".
            return "" + cmd.ExecuteScalar();
        }

        string Reply() => Sql("select msg from ozekimessageout where receiver = ? order by id desc limit 1", Receiver);

        string Replies() => Sql("select count(*) from ozekimessageout where receiver = ?", Receiver);

        string Users() => Sql("select count(*) from userr where numberr = ?", Receiver);

        /// <summary>
        /// Reads "" when the sender has no subscription rows, or a comma list such as "1".
        /// </summary>
        string Status() => Sql("select group_concat(status) from subscription where user_id = (select id from userr where numberr = ?)", Receiver);

        /// <summary>
        /// Ordering by flag makes two rows read as "0,1" whatever order they were inserted in.
        /// </summary>
        string Flags() => Sql("select group_concat(flag order by flag) from dosika_reg where number = ?", Receiver);

        static string Message(string scenario, int typeId) => Sql("select message from autoreplymessage where kw_id = 1 and scenario = ? and type_id = ?", scenario, typeId);

        [Fact]
        public void NoWordsGetTheMenuFromTheLastDigitsOfSenderAndShortcode()
        {
            RunFrom(ProgramDir, "", "254" + number, "+22555");

            Assert.StartsWith("Kestrel Mobile SMS menu", Reply());
            Assert.Equal("22555", Sql("select sender from ozekimessageout where receiver = ?", Receiver));
        }

        [Fact]
        public void DeliveryReportIsIgnored()
        {
            Send("id:1234", "sub:001", "dlvrd:001");

            Assert.Equal("0", Replies());
            Assert.Equal("0", Users());
        }

        [Fact]
        public void ShortcodeOfFewerThanFiveDigitsIsIgnored()
        {
            RunFrom(ProgramDir, "", "0" + number, "2255", "Dosika");

            Assert.Equal("0", Replies());
            Assert.Equal("0", Users());
        }

        [Fact]
        public void NewSenderIsAddedOnce()
        {
            Send("hello");
            Send("hello");

            Assert.Equal("1", Users());
        }

        [Fact]
        public void DosikaSubscribesWithOrWithoutASecondWord()
        {
            Send("Dosika");

            Assert.Equal("1", Status());
            Assert.Equal("1", Flags());
            Assert.Equal(Message("Entry", 1), Reply());

            // A second instance gets its own random sender, so this case starts with no user or
            // subscription.
            var other = new ProgramTests();
            other.Send("DOSIKA", "quiz");

            Assert.Equal("1", other.Status());
            Assert.Equal("1", other.Flags());
            Assert.Equal(Message("Entry", 1), other.Reply());
        }

        [Fact]
        public void DosikaResubscribesAfterLeaving()
        {
            Send("Dosika");
            // Sets the status directly, so leaving is simulated without the program's stop
            // handling.
            Sql("update subscription set status = 0 where user_id = (select id from userr where numberr = ?)", Receiver);
            Send("Dosika");

            Assert.Equal("1", Status());
            // After rejoining, both a flag 0 row and a flag 1 row exist for the number.
            Assert.Equal("0,1", Flags());
            Assert.Equal(Message("Entry", 1), Reply());
        }

        [Fact]
        public void MemberPlaysTheSubkeywordOrTheKeyword()
        {
            Send("Dosika");

            Send("Dosika", "quiz");
            Assert.Equal(Message("participate", 0), Reply());
            Send("Dosika");
            Assert.Equal(Message("participate", 1), Reply());
            Send("Dosika", "nothing");
            Assert.Equal(Message("participate", 1), Reply());
        }

        [Fact]
        public void DosikaStopLeaves()
        {
            Send("Dosika");
            Send("Dosika", "stop");

            Assert.Equal("0", Status());
            Assert.Equal(Message("Leave", 1), Reply());
        }

        [Fact]
        public void StopUnsubscribes()
        {
            Send("Dosika");
            Send("STOP");

            Assert.Equal("0", Status());
            Assert.StartsWith("You have successfully unsubscribed", Reply());
            Assert.Contains("Sms Dosika to 22555.", Reply());
        }

        [Fact]
        public void SubkeywordAloneGetsItsMessage()
        {
            Send("quiz");

            Assert.Equal(Message("participate", 0), Reply());
            Assert.Equal("", Status());
        }

        [Fact]
        public void AnythingElseGetsTheQuizInvitation()
        {
            Send("hello");

            Assert.StartsWith("Dosika fun club encourages you to play our brain quiz", Reply());
        }

        [Fact]
        public void AnotherKeywordAsksNonMembersToJoinDosika()
        {
            // The not exists guard means reruns add no second Bonga keyword.
            Sql("insert into keywords (keyword) select 'Bonga' from dual where not exists (select id from keywords where keyword = 'Bonga')");
            Send("Bonga");

            Assert.StartsWith("Sms Dosika to 22555 to become a member", Reply());
            Assert.Equal("", Status());
        }

        [Fact]
        public void ReplyThatCannotBeWrittenIsLogged()
        {
            // The program is copied into a temporary folder so its config can be changed without
            // touching the build output.
            string workDir = Directory.CreateTempSubdirectory().FullName;
            string copy = Path.Combine(workDir, "program");
            foreach (string file in Directory.GetFiles(ProgramDir, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(copy, Path.GetRelativePath(ProgramDir, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            string config = Path.Combine(copy, "dosikaFunClub.dll.config");
            // This puts "wrong" in front of the password, so Pwd=x becomes Pwd=wrongx and the
            // connection fails.
            File.WriteAllText(config, File.ReadAllText(config).Replace("Pwd=", "Pwd=wrong"));

            // The working folder is the temporary one, so any text file the program writes lands
            // there.
            RunFrom(copy, workDir, "0" + number, "22555");

            // Replies uses the unchanged connection string, so it checks the real database.
            Assert.Equal("0", Replies());
            // Exactly one .txt file must be present, and its trimmed text must end with "-error".
            Assert.EndsWith("-error", File.ReadAllText(Directory.GetFiles(workDir, "*.txt").Single()).Trim());
            Directory.Delete(workDir, true);
        }
    }
}
