/*
 * Drives a running kiosk through a teacher's writes to the in-memory class database and checks
 * what the kiosk shows or does in answer. Each test uses its own class code, so state one test
 * leaves in the shared database can't reach another. Tests that need a state already present at
 * start write it before Kiosk.Run. Kiosk.Pump waits for a condition while the kiosk's UI thread
 * keeps working, and Kiosk.Settle is used where the check is that nothing changed, so there is no
 * condition to wait for.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class ClassTests
{
    static string Id(KioskForm f) { return Kiosk.Get<string>(f, "machineId"); }
    static string Source(KioskForm f) { return Kiosk.Web(f).CoreWebView2.Source; }

    [Fact]
    public void StreamAppliesSnapshotPatchAndDelete()
    {
        var got = new BlockingCollection<string>();
        // The state is written before the stream opens, so the first event is a snapshot of the
        // whole value.
        Kiosk.Db("PUT", "/classes/101/state", "{\"open\":false,\"msg\":{\"text\":\"a\"}}");
        var s = new FirebaseStream(Kiosk.DbUrl + "/classes/101/state.json", got.Add, _ => { });
        s.Start();
        try
        {
            // Fails if no value arrives within 10 s; the collection lets the test block until the
            // stream's callback delivers the next whole value.
            Func<string> next = () => { string v; Assert.True(got.TryTake(out v, 10000)); return v; };
            Assert.Equal("{\"open\":false,\"msg\":{\"text\":\"a\"}}", next());
            // The server sends only a patch event carrying {"open":true}, so the stream must merge
            // it into the value it holds to hand back the whole object.
            Kiosk.Db("PATCH", "/classes/101/state", "{\"open\":true}");
            Assert.Equal("{\"open\":true,\"msg\":{\"text\":\"a\"}}", next());
            // This arrives as a put at the relative path /msg with null data, which the stream
            // must turn into removing msg.
            Kiosk.Db("DELETE", "/classes/101/state/msg");
            Assert.Equal("{\"open\":true}", next());
            // Written above the streamed path, this comes as a put at / carrying only the subtree
            // under the stream, {"open":false}.
            Kiosk.Db("PUT", "/classes/101", "{\"state\":{\"open\":false}}");
            Assert.Equal("{\"open\":false}", next());
        }
        finally { s.Stop(); }
    }

    [Fact]
    public void TeacherOpensWithTimerAndOverridesOnePc()
    {
        Kiosk.Run("102", f =>
        {
            Kiosk.Pump(() => Kiosk.LockText(f).Contains("102 לא נמצא"));
            // An end time 290000 ms away, that is 4 min 50 s, must show as 5 minutes, not 4.
            Kiosk.Db("PUT", "/classes/102/state", "{\"open\":true,\"until\":" + (Kiosk.Now() + 290000) + "}");
            var time = Kiosk.Get<Label>(f, "timeLabel");
            Kiosk.Pump(() => !Kiosk.Locked(f) && time.Text == "⏱ נשארו 5 דק'");
            // A false override for this PC locks it even though the class is open, and the
            // countdown clears.
            Kiosk.Db("PUT", "/classes/102/state/ov/" + Id(f), "false");
            Kiosk.Pump(() => Kiosk.Locked(f) && time.Text == "");
            // A true override opens this PC while the class itself is closed.
            Kiosk.Db("PUT", "/classes/102/state", "{\"open\":false,\"ov\":{\"" + Id(f) + "\":true}}");
            Kiosk.Pump(() => !Kiosk.Locked(f));
            // An end time already passed leaves the PC locked as if the class were closed.
            Kiosk.Db("PUT", "/classes/102/state", "{\"open\":true,\"until\":" + (Kiosk.Now() - 1000) + "}");
            Kiosk.Pump(() => Kiosk.Locked(f) && Kiosk.LockText(f).StartsWith("⏳ ממתינים לאישור המורה"));
        });
    }

    [Fact]
    public void GoOpensAllowedPagesAndOldCommandsAreNotReplayed()
    {
        // This go command, 200 s old and present before the kiosk starts, must not be replayed, so
        // the home page stays.
        Kiosk.Db("PUT", "/classes/103/state", "{\"open\":true,\"go\":{\"url\":\"https://kiosk-pages.example/old\",\"ts\":" + (Kiosk.Now() - 200000) + "}}");
        Kiosk.Run("103", f =>
        {
            Kiosk.Pump(() => !Kiosk.Locked(f));
            Kiosk.Settle();
            Assert.Equal(Kiosk.Home, Source(f));
            Kiosk.Db("PUT", "/classes/103/state/go", "{\"url\":\"https://kiosk-pages.example/new\",\"ts\":" + Kiosk.Now() + "}");
            Kiosk.Pump(() => Source(f) == "https://kiosk-pages.example/new");
            // The timestamp is newer than the last command, so only the whitelist can refuse this
            // site.
            Kiosk.Db("PUT", "/classes/103/state/go", "{\"url\":\"https://games.example/\",\"ts\":" + (Kiosk.Now() + 1) + "}");
            Kiosk.Settle();
            Assert.Equal("https://kiosk-pages.example/new", Source(f));
        });
    }

    [Fact]
    public void QuitFromBeforeTheRunIsIgnoredAndThisPcsQuitCloses()
    {
        // A quitAll from an hour before the run must not start an exit.
        Kiosk.Db("PUT", "/classes/104/state", "{\"open\":true,\"quitAll\":" + (Kiosk.Now() - 3600000) + "}");
        Kiosk.Run("104", f =>
        {
            Kiosk.Pump(() => !Kiosk.Locked(f));
            Kiosk.Settle();
            Assert.False(Kiosk.Get<bool>(f, "unlocked"));
            // The server turns the value into its current time, so this quit is newer than the run
            // and closes the form.
            Kiosk.Db("PUT", "/classes/104/state/quit/" + Id(f), "{\".sv\":\"timestamp\"}");
            Kiosk.Pump(() => f.IsDisposed);
        });
    }

    [Fact]
    public void FreeModeHidesTheKioskUntilTheTeacherEndsIt()
    {
        Kiosk.Run("105", f =>
        {
            Kiosk.Db("PUT", "/classes/105/state", "{\"open\":false}");
            Kiosk.Pump(() => Kiosk.LockText(f).StartsWith("⏳ ממתינים לאישור המורה"));
            Kiosk.Db("PUT", "/classes/105/state/freeAll", "true");
            Kiosk.Pump(() => !f.Visible);
            Assert.True((long)Kiosk.Call(f, "LoadFree") > 0);
            Kiosk.Db("DELETE", "/classes/105/state/freeAll");
            Kiosk.Pump(() => f.Visible && Kiosk.Locked(f));
            Assert.Equal(0L, (long)Kiosk.Call(f, "LoadFree"));
        });
    }

    [Fact]
    public void FreeModeCacheFromAnotherClassIsRefused()
    {
        Kiosk.Run("106", f =>
        {
            Kiosk.Call(f, "SaveFree", true);
            Kiosk.Set(f, "classCode", "107");
            Assert.Equal(0L, (long)Kiosk.Call(f, "LoadFree"));
            Kiosk.Set(f, "classCode", "106");
            Assert.True((long)Kiosk.Call(f, "LoadFree") > 0);
            // Clears the saved free mode so later runs don't start hidden.
            Kiosk.Call(f, "SaveFree", false);
        });
    }

    [Fact]
    public void SavedFreeModeKeepsTheKioskHiddenWhenItStartsOffline()
    {
        // The first run saves free mode while online; the second starts with the database down and
        // must stay hidden on the saved value alone, with no state loaded.
        Kiosk.Run("110", f => Kiosk.Call(f, "SaveFree", true));
        Kiosk.Offline(() => Kiosk.Run("110", f =>
        {
            Kiosk.Settle();
            Assert.False(Kiosk.Get<bool>(f, "stateLoaded"));
            Assert.False(f.Visible);
            Kiosk.Call(f, "SaveFree", false);
        }));
    }

    [Fact]
    public void PinnedPageRefusesOtherPagesAndSlidesShowTheLesson()
    {
        const string book = "https://kiosk-pages.example/book/";
        Kiosk.Db("PUT", "/classes/108/state", "{\"open\":true,\"lesson\":{\"mode\":\"page\",\"url\":\"" + book + "\",\"ts\":1}}");
        Kiosk.Run("108", f =>
        {
            var core = Kiosk.Web(f).CoreWebView2;
            Kiosk.Pump(() => Source(f) == book);
            core.Navigate("https://www.lessons-site.example/other");
            Kiosk.Settle();
            Assert.Equal(book, Source(f));
            Assert.Equal("⚠ המורה הצמיד את הדף הזה", Kiosk.Notice(f));
            Kiosk.Get<Label>(f, "notice").Text = "";
            core.Follow("https://www.lessons-site.example/other", true, false);
            Kiosk.Settle();
            Assert.Equal(book, Source(f));
            Assert.Equal("⚠ המורה הצמיד את הדף הזה", Kiosk.Notice(f));
            Assert.DoesNotContain(Kiosk.Get<List<Button>>(f, "navButtons"), b => b.Enabled);

            Kiosk.Db("PUT", "/classes/108/state/lesson", "{\"mode\":\"slides\",\"deck\":\"fractions\",\"slide\":2,\"n\":5,\"title\":\"שברים\"}");
            var lesson = Kiosk.Get<WebView2>(f, "lessonWeb");
            // The fragment of the slides page is built as deck/slide/n, here fractions/2/5.
            Kiosk.Pump(() => lesson.Visible && Kiosk.Get<Label>(f, "lessonLabel").Text == "📽 שברים · 2/5"
                && lesson.CoreWebView2.Source == "https://kiosk-pages.example/kiosk-update/slides/view.html#fractions/2/5");
            Kiosk.Db("DELETE", "/classes/108/state/lesson");
            Kiosk.Pump(() => !lesson.Visible && Kiosk.Web(f).Visible && Kiosk.Get<Label>(f, "lessonLabel").Text == "");
        });
    }

    [Fact]
    public void PresenceCarriesTheStudentNameAndVersion()
    {
        Kiosk.Run("109", f =>
        {
            string path = "/classes/109/presence/" + Id(f);
            // Waits for the first presence write to finish before the name is changed.
            Kiosk.Pump(() => !Kiosk.Get<bool>(f, "pushing") && Kiosk.Db("GET", path) != "null");
            Kiosk.Call(f, "SetName", "Dana");
            Kiosk.Pump(() => Kiosk.Db("GET", path).Contains("\"s\":\"Dana\""));
            var p = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(Kiosk.Db("GET", path));
            Assert.Equal(Program.Version, p["v"]);
            Assert.Equal(Environment.MachineName, p["n"]);
            Assert.True(Math.Abs(Convert.ToInt64(p["ts"]) - Kiosk.Now()) < 60000);
        });
    }
}
