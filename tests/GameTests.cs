/*
 * plays one CAliens game across all the tests, as a player would. the game fixture builds and
 * shows the form once, and the byname orderer runs the facts in name order, so each test starts
 * from the level, lives and turrets the one before it left. helpers read and write private fields
 * or properties by name, step the game by calling Timer_Tick directly, and send key events
 * straight to the handlers. the sound test reads aliens.wav as 16-bit samples, so that file must
 * keep growing while the game plays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Aliens2005;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Aliens.Tests
{
	// the tests play one game in turn, as a player would: run them by name
	public class byname : ITestCaseOrderer
	{
		public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase
		{
			// an ordinal sort puts a_start first and h_menus last; h_menus has to run last because
			// its Escape disposes the shared form.
			return cases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal);
		}
	}

	// one game for all tests: building a level takes long under Mono
	public class game
	{
		internal CAliens form;

		public game()
		{
			// relative paths such as aliens.wav, alsoft.conf and the data files then resolve in
			// the test output folder.
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			// a fresh file means every length measured later comes from this run only.
			File.Delete("aliens.wav");
			// set before the form is built, since f_sound shows the form settles its sound state
			// in the constructor.
			Environment.SetEnvironmentVariable("ALSOFT_CONF", Path.GetFullPath("alsoft.conf"));
			form = new CAliens();
			form.Show();
		}
	}

	[TestCaseOrderer("Aliens.Tests.byname", "Aliens.Tests")]
	public class GameTests : IClassFixture<game>
	{
		/// <summary>
		/// public and private instance members alike, so private game state can be reached.
		/// </summary>
		const BindingFlags all = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
		readonly CAliens form;

		public GameTests(game g)
		{
			form = g.form;
		}

		/// <summary>
		/// looks for a field first, then a property; a name that is neither makes GetProperty
		/// return null and the call throws. the dynamic result lets tests write get("level") == 2
		/// with no casts.
		/// </summary>
		static dynamic get(object o, string name)
		{
			FieldInfo f = o.GetType().GetField(name, all);
			return f != null ? f.GetValue(o) : o.GetType().GetProperty(name, all).GetValue(o);
		}

		/// <summary>
		/// SetValue does not convert types, so float members need float values: "x" takes 150f, not
		/// 150.
		/// </summary>
		static void set(object o, string name, object v)
		{
			FieldInfo f = o.GetType().GetField(name, all);
			if (f != null)
				f.SetValue(o, v);
			else
				o.GetType().GetProperty(name, all).SetValue(o, v);
		}

		dynamic get(string name) { return get(form, name); }
		object ufo { get { return get("ufo"); } }
		/// <summary>
		/// finds the method by name only, so an overloaded name would throw.
		/// </summary>
		object call(string name, params object[] args) { return form.GetType().GetMethod(name, all).Invoke(form, args); }

		/// <summary>
		/// each call is one synchronous game step with a null sender; no real timer is involved.
		/// </summary>
		void tick(int n = 1)
		{
			for (int i = 0; i < n; i++)
				form.Timer_Tick(null, EventArgs.Empty);
		}

		// ticks until the condition holds, at most n times
		bool until(Func<bool> done, int n = 3000)
		{
			// checks before every tick and once more after the last, so n = 100 allows at most 100
			// ticks and a timeout returns false for the assert.
			while (!done() && n-- > 0)
				tick();
			return done();
		}

		/// <summary>
		/// handlers are called directly, so no focus or message loop is needed.
		/// </summary>
		void key(Keys k) { form.OnKeyDown(null, new KeyEventArgs(k)); }
		void up(Keys k) { form.OnKeyUp(null, new KeyEventArgs(k)); }

		List<object> live(string name)
		{
			// the pool is an array of slots; null slots and those with in_use false are left out.
			return ((object[])get(name)).Where(o => o != null && (bool)get(o, "in_use")).ToList();
		}

		/// <summary>
		/// zeroing both velocities means the next tick moves the ufo only by what that tick adds.
		/// </summary>
		void place(float x, float y)
		{
			set(ufo, "x", x); set(ufo, "y", y); set(ufo, "xv", 0f); set(ufo, "yv", 0f);
		}

		// first terrain row under the columns x .. x+w-1
		int ground(int x, int w = 10)
		{
			// back2 is a 320 by 200 byte map indexed y*320+x, and bytes from 11 to 119 count as
			// terrain.
			byte[] back2 = get("back2");
			// top only shrinks, so the highest terrain over all columns wins: terrain at rows 150
			// and 140 gives 140. 200 means none was found.
			int top = 200;
			for (int cx = x; cx < x + w; cx++)
				for (int y = 0; y < top; y++)
					if (back2[y*320+cx] > 10 && back2[y*320+cx] < 120)
						top = y;
			return top;
		}

		// a column clear of turrets
		int free_x()
		{
			// tries x = 15, 25 .. 285 and takes the first more than 14 from every turret; First
			// throws if none qualifies.
			return Enumerable.Range(1, 28).Select(i => i*10+5)
				.First(x => live("turret").All(t => Math.Abs((float)get(t, "x") - x) > 14));
		}

		// no sample past from louder than the dither's noise
		bool silent(long from)
		{
			// ReadWrite sharing lets the file open while the game still writes to it.
			using (BinaryReader r = new BinaryReader(new FileStream("aliens.wav", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				// over 4000 new bytes past the mark prove sound has been written since it was
				// taken.
				Assert.True(r.BaseStream.Length > from + 4000);
				r.BaseStream.Seek(from, SeekOrigin.Begin);
				// any sample above 1000 in size counts as heard; a trailing odd byte is not read.
				while (r.BaseStream.Length - r.BaseStream.Position >= 2)
					if (Math.Abs((int)r.ReadInt16()) > 1000)
						return false;
			}
			return true;
		}

		void dropbomb()
		{
			set(ufo, "bombcnt", get(ufo, "bombspd"));
			key(Keys.Space);
			tick();
			up(Keys.Space);
		}

		[Fact]
		public void a_start()
		{
			Assert.True(form.Visible);
			Assert.Equal(new[] { "&ScreenSize", "&InterpolationMode", "&Sounds", "&About" },
				form.Menu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
			Assert.True(((byte[])get("spr")).Count(b => b == 28) > 0);
			Bitmap tausta = get("tausta");
			// the mask drops alpha: entry 0 must be black and entry 28 must not be.
			Assert.Equal(0, tausta.Palette.Entries[0].ToArgb() & 0xffffff);
			Assert.NotEqual(0, tausta.Palette.Entries[28].ToArgb() & 0xffffff);
			Assert.True(get("iSoundSystemOK"));
			Assert.True(get("iDropBombSound") > 0 && get("iTurretExplodeSource") > 0);
			Assert.True(((MenuItem)get("MenuSoundOn")).Checked);

			// the briefing holds until a key is pressed
			tick(3);
			Assert.True(get("briefing") > 0);
			Assert.True(get("next"));
		}

		[Fact]
		public void b_level()
		{
			// any key ends the briefing; A is used here.
			key(Keys.A);
			up(Keys.A);
			tick();

			Assert.Equal(1, get("level"));
			Assert.True(get("levelentry") > 0);
			Assert.Equal(0f, get(ufo, "y"));
			Assert.Equal(150, get(ufo, "godmode"));

			byte[] back2 = get("back2");
			// the whole bottom row must be terrain.
			Assert.True(back2.Skip(199*320).Take(320).All(b => b > 10 && b < 120));

			List<object> turrets = live("turret");
			Assert.Equal(2, turrets.Count);
			foreach (object t in turrets)
			{
				int x = (int)get(t, "x") + 5, y = (int)get(t, "y");
				Assert.InRange((float)get(t, "x"), 10, 300);
				// x+5 is inside the turret: its row y+3 is colour 28 in back2 and row y+6 is
				// terrain.
				Assert.Equal(28, back2[(y+3)*320+x]);
				Assert.InRange(back2[(y+6)*320+x], 11, 119);
			}

			// the ufo waits while LEVEL 1 is shown
			tick(50);
			// 50 ticks in, the ufo is still at x 150.
			Assert.Equal(150f, get(ufo, "x"));
			Assert.True(until(() => get("levelentry") == 0, 100));
		}

		[Fact]
		public void c_fly()
		{
			set(ufo, "godmode", 100000);
			place(150, 20);
			key(Keys.Right);
			tick(3);
			Assert.True(get(ufo, "xv") > 0 && get(ufo, "x") > 150);

			// 309.5 plus xv 2 would reach 311.5, which is held at 310.
			place(309.5f, 20);
			set(ufo, "xv", 2f);
			tick();
			Assert.Equal(310f, get(ufo, "x"));
			up(Keys.Right);

			// braking
			place(150, 20);
			set(ufo, "xv", 1f);
			tick();
			// with no key held, xv 1 drops to between 0.9 and 0.999 in one tick.
			Assert.InRange((float)get(ufo, "xv"), 0.9f, 0.999f);

			key(Keys.Left);
			place(0.5f, 20);
			set(ufo, "xv", -2f);
			tick();
			Assert.Equal(0f, get(ufo, "x"));
			up(Keys.Left);

			// into the terrain
			int lives = get(ufo, "lives"), x = free_x();
			// eight rows above the ground in a column with no turret, then Down is held until the
			// crash.
			place(x, ground(x) - 8);
			key(Keys.Down);
			Assert.True(until(() => get("crashcount") > 0, 300));
			up(Keys.Down);
			Assert.True(until(() => get(ufo, "lives") == lives - 1, 300));
			// after losing the life the ufo starts again at 150, 0.
			Assert.Equal(150f, get(ufo, "x"));
			Assert.Equal(0f, get(ufo, "y"));

			// exhaust from a ufo low in a valley goes out at the bottom of the screen
			object f = ((object[])get("flame"))[0];
			set(f, "x", 150f); set(f, "y", 199f); set(f, "cnt", 0); set(f, "in_use", true);
			Assert.True(until(() => !get(f, "in_use"), 100));
		}

		[Fact]
		public void d_bombs()
		{
			set(ufo, "godmode", 100000);
			place(free_x(), 0);

			// at most one bomb per bombspd steps
			dropbomb();
			// Space stays held for two more ticks, yet only one bomb is live.
			key(Keys.Space);
			tick(2);
			Assert.Single(live("bomb"));

			byte[] back2 = get("back2");
			foreach (object t in live("turret"))
			{
				int x = (int)get(t, "x"), y = (int)get(t, "y");
				// the ufo is put back above the turret before every check, so bombs keep falling
				// on it.
				Assert.True(until(() =>
				{
					place(x, 0);
					return !get(t, "in_use");
				}));
				// the destroyed turret's colour-28 row in back2 is cleared to 0.
				Assert.Equal(0, back2[(y+3)*320+x+5]);
			}
			up(Keys.Space);

			Assert.True(get("nextlevelcnt") > 0);
			Assert.True(until(() => get("level") == 2, 500));
			tick();
			// level 2 brings three turrets.
			Assert.Equal(3, live("turret").Count);
			Assert.True(get("levelentry") > 0);
			Assert.True(until(() => get("levelentry") == 0, 100));
		}

		[Fact]
		public void e_goodies()
		{
			set(ufo, "godmode", 100000);
			place(150, 20);

			foreach (object o in live("capsel"))
				set(o, "in_use", false);
			// all capsules are cleared first, so the one newcapsel makes can be singled out.
			call("newcapsel");
			object c = live("capsel").Single();
			tick();
			Assert.True(get(c, "y") > 0);

			int lives = get(ufo, "lives");
			// each style is caught by putting the capsule on the ufo. together the three add a
			// life, set godmode to 900..1000 and bombspd to 10.
			for (int style = 0; style < 3; style++)
			{
				set(c, "x", 150f); set(c, "y", 20f); set(c, "style", style);
				tick();
				Assert.False(get(c, "in_use"));
				set(c, "in_use", true);
			}
			set(c, "in_use", false);
			Assert.Equal(lives + 1, get(ufo, "lives"));
			Assert.InRange((int)get(ufo, "godmode"), 900, 1000);
			Assert.Equal(10, get(ufo, "bombspd"));

			// one that lands explodes
			int x = free_x();
			set(c, "x", (float)x); set(c, "y", (float)ground(x + 5, 1) - 5); set(c, "in_use", true);
			tick();
			Assert.False(get(c, "in_use"));
			Assert.Contains(live("explo"), e => get(e, "x") == x);
		}

		[Fact]
		public void f_sound()
		{
			set(ufo, "godmode", 100000);
			place(free_x(), 0);

			form.SoundsHandler((MenuItem)get("MenuSoundOff"), EventArgs.Empty);
			Assert.True(((MenuItem)get("MenuSoundOff")).Checked);
			// the waits give sound already under way time to reach the file before the mark is
			// taken.
			Thread.Sleep(800);
			long mark = new FileInfo("aliens.wav").Length;
			dropbomb();
			Thread.Sleep(500);
			Assert.True(silent(mark));

			form.SoundsHandler((MenuItem)get("MenuSoundOn"), EventArgs.Empty);
			mark = new FileInfo("aliens.wav").Length;
			dropbomb();
			Thread.Sleep(500);
			Assert.False(silent(mark));

			// no device: a folder stands where the device would write, and the game starts silent
			string dir = Path.Combine(Path.GetTempPath(), "aliens-nodevice");
			Directory.CreateDirectory(Path.Combine(dir, "aliens.wav"));
			foreach (string f in new[] { "sprite.sci", "night.sci" })
				File.Copy(f, Path.Combine(dir, f), true);
			string home = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(dir);
			CAliens quiet;
			try
			{
				quiet = new CAliens();
			}
			finally
			{
				// restored in finally, so a failing constructor cannot leave later code in the
				// temp folder.
				Directory.SetCurrentDirectory(home);
			}
			Assert.False(get(quiet, "iSoundSystemOK"));
			Assert.False(((MenuItem)get(quiet, "MenuSoundOn")).Enabled);
			Assert.True(((MenuItem)get(quiet, "MenuSoundOff")).Checked);
			quiet.Dispose();
		}

		[Fact]
		public void g_turrets()
		{
			set(ufo, "godmode", 100000);
			place(150, 20);

			// they aim at the ufo
			foreach (object o in live("bullet"))
				set(o, "in_use", false);
			Assert.True(until(() => live("bullet").Count > 0));
			object b = live("bullet")[0];
			// a positive dot product of velocity with the vector from the bullet to (152, 20)
			// means the bullet heads for the ufo.
			float dx = 152 - get(b, "x"), dy = 20 - get(b, "y");
			Assert.True(dx*get(b, "xv") + dy*get(b, "yv") > 0);

			// a hit while shielded does nothing, else the ufo crashes
			object shot = ((object[])get("bullet")).Last();
			Action fire = () =>
			{
				set(shot, "x", 155f); set(shot, "y", 22f); set(shot, "xv", 0f); set(shot, "yv", 0f); set(shot, "in_use", true);
			};
			fire();
			set(ufo, "godmode", 1000);
			tick();
			Assert.Equal(0, get("crashcount"));

			int lives = get(ufo, "lives");
			set(ufo, "godmode", 0);
			// godmode 0 lets the bullet, still on the ufo, take a life.
			Assert.True(until(() => get(ufo, "lives") == lives - 1, 300));

			// lives - 1 icons at the bottom
			byte icon = ((byte[])get("spr"))[2*320+5];
			// with lives the count before the crash, say 5, the ufo now has 4; slots 0..2 show the
			// icon and slots 3 and 4 do not.
			for (int i = 0; i < lives; i++)
				Assert.Equal(i < lives - 2, (byte)call("getcolor", 2+i*10+5, 197) == icon);

			set(ufo, "lives", 1);
			set(ufo, "godmode", 0);
			place(150, 20);
			fire();
			Assert.True(until(() => get("totalquit") > 0, 300));
			// losing the last life leaves the level number as it was.
			Assert.Equal(2, get("level"));
			tick(5);
			Assert.Equal(0, get(ufo, "lives"));

			key(Keys.Enter);
			// Enter starts a new game at level 1 with 5 lives and two turrets.
			Assert.Equal(0, get("totalquit"));
			Assert.Equal(1, get("level"));
			Assert.Equal(5, get(ufo, "lives"));
			Assert.Equal(2, live("turret").Count);

			// deep levels place all their turrets, each in a column of its own
			set(form, "level", 30);
			// FormatLevel runs on the thread pool, and a level of 30 must finish within 60
			// seconds.
			Assert.True(Task.Run(() => call("FormatLevel")).Wait(60000));
			List<object> deep = live("turret");
			Assert.Equal(30, deep.Count);
			Assert.Equal(30, deep.Select(t => (float)get(t, "x")).Distinct().Count());
		}

		[Fact]
		public void h_menus()
		{
			MenuItem[] sizes = get("ScreenSizes");
			// Width is the outer width, while the height checked is the client height.
			form.ScrSizeHandler(sizes[0], EventArgs.Empty);
			Assert.Equal(320, form.Width);
			Assert.Equal(200, form.ClientSize.Height);
			form.ScrSizeHandler(sizes[3], EventArgs.Empty);
			Assert.Equal(1024, form.Width);
			Assert.Equal(768, form.ClientSize.Height);
			// only the chosen size keeps its check mark.
			Assert.Equal(new[] { false, false, false, true }, sizes.Select(m => m.Checked));

			MenuItem[] modes = get("IntModes");
			form.IntModeHandler(modes[7], EventArgs.Empty);
			Assert.Equal(InterpolationMode.NearestNeighbor, get("IntMode"));
			// the eighth mode is nearest neighbour and is the only one checked.
			Assert.Equal(new[] { 7 }, Enumerable.Range(0, 8).Where(i => modes[i].Checked));

			// Escape closes the shared form, so no test can follow this one.
			key(Keys.Escape);
			Assert.True(form.IsDisposed);
		}
	}
}
