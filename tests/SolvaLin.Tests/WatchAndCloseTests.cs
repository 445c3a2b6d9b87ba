/*
 * Three behaviours are driven end to end. A new CSV file in a watched folder read from
 * settings.json prompts once and opens on Yes, even while its writer still holds it. The relative
 * time wording used in the title is checked, and so is closing, which starts the site once per day
 * and saves the checked series. The first and last tests run through Ui.Run, while the middle one
 * calls the private formatter directly by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolvaLin.Properties;
using Xunit;

namespace SolvaLin.Tests
{
    public class WatchAndCloseTests
    {
        [Fact] // job 14: the watched folder restored from settings.json at start
        public void NewCsvInWatchedFolderPromptsAndOpens()
        {
            Ui.Run(() =>
            {
                var folder = Path.Combine(Ui.Home, "watch-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "old.csv"), "Time,RPM\n0,1\n1,2\n");
                Directory.CreateDirectory(Path.GetDirectoryName(Ui.SettingsJson));
                // The settings file is written before the form starts, since the watched folder is
                // read from it at start.
                File.WriteAllText(Ui.SettingsJson, "{\"watchFolder\":\"" + folder + "\",\"lastCheckedY\":[]}");
                var form = Ui.Start(null);

                var seen = Ui.Answering(f => DialogResult.Yes, () =>
                {
                    File.WriteAllText(Path.Combine(folder, "notes.txt"), "Time,RPM\n0,1\n1,2\n");
                    File.AppendAllText(Path.Combine(folder, "old.csv"), "2,3\n");
                    // Only new.csv should prompt: a .txt file and a change to an existing CSV are
                    // expected to bring no dialog.
                    File.WriteAllText(Path.Combine(folder, "new.csv"), "Time,RPM\n0,1000\n1,1100\n2,1200\n");
                    Ui.WaitFor(() => form.Text.Contains("new.csv"));
                    Ui.Pump(500);
                });

                Assert.Equal(new[] { "New Log Found" }, seen);
                Assert.Equal(3, Ui.Grid(form).Rows.Count);

                // A file its writer still holds when Yes is pressed opens once the writer lets go.
                var writer = new FileStream(Path.Combine(folder, "busy.csv"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var text = Encoding.ASCII.GetBytes("Time,RPM\n0,1\n1,2\n");
                writer.Write(text, 0, text.Length);
                writer.Flush();
                // FileShare.None keeps busy.csv locked until the writer is disposed, which the
                // answer does 300 ms after pressing Yes.
                seen = Ui.Answering(f =>
                {
                    Task.Delay(300).ContinueWith(t => writer.Dispose());
                    return DialogResult.Yes;
                }, () => Ui.WaitFor(() => form.Text.Contains("busy.csv")));
                Assert.Equal(new[] { "New Log Found" }, seen);
                Assert.Equal(2, Ui.Grid(form).Rows.Count);
            });
        }

        [Fact] // job 15: the relative time in the title
        public void RelativeTimeRules()
        {
            var now = new DateTime(2026, 6, 1, 12, 0, 0);
            string Ago(TimeSpan age) => (string)Ui.Call(typeof(Form1Old), "FormatRelativeTime", now - age, now);

            Assert.Equal("1 second ago", Ago(TimeSpan.FromSeconds(1)));
            // 100 s is 1.67 minutes and reads as 2, while 30 h is 1.25 days and reads as 1.
            Assert.Equal("2 minutes ago", Ago(TimeSpan.FromSeconds(100)));
            Assert.Equal("5 hours ago", Ago(TimeSpan.FromHours(5)));
            Assert.Equal("1 day ago", Ago(TimeSpan.FromHours(30)));
            Assert.Equal("2 months ago", Ago(TimeSpan.FromDays(60)));
            Assert.Equal("3 years ago", Ago(TimeSpan.FromDays(1100)));
            // A time after now reads as "in" followed by the amount.
            Assert.Equal("in 2 hours", Ago(TimeSpan.FromHours(-2)));
            Assert.Equal("in 45 seconds", Ago(TimeSpan.FromSeconds(-45)));
        }

        [Fact] // job 16: the daily visit on close
        public void FirstCloseOfTheDayOpensTheSiteOnce()
        {
            // An address is started as a program found on PATH under Mono: this one records each visit.
            var bin = Path.Combine(Ui.Home, "bin-" + Guid.NewGuid().ToString("N"));
            var visits = Path.Combine(bin, "visits.txt");
            Directory.CreateDirectory(Path.Combine(bin, "https:"));
            var site = Path.Combine(bin, "https:", "melronix.example");
            // Starting the address runs this script, found on PATH through the folder named after
            // the scheme, and the script appends its own path to visits.txt.
            File.WriteAllText(site, "#!/bin/sh\necho \"$0\" >> '" + visits + "'\n");
            Process.Start("chmod", "+x '" + site + "'").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Ui.Run(() =>
                {
                    // A last-opened date of yesterday makes this close the first of the day.
                    Settings.Default.LastOpenedDate = DateTime.Today.AddDays(-1);
                    var form = Ui.Start(Ui.Log(20));
                    form.Close();
                    Assert.True(Ui.WaitFor(() => File.Exists(visits)));
                    Assert.Equal(DateTime.Today, Settings.Default.LastOpenedDate);
                    Assert.Contains("\"lastCheckedY\":[\"RPM\",\"Throttle\",\"Knock Retard\"]", File.ReadAllText(Ui.SettingsJson));

                    // A second close on the same day must not visit again; the 1 s pump gives a
                    // late visit time to show.
                    Ui.Start(Ui.Log(20)).Close();
                    Ui.Pump(1000);
                    Assert.Single(File.ReadAllLines(visits));
                });
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
