/*
 * Runs a 320x200, 256-color bomber game inside a Windows Forms window: a timer tick advances the
 * world and OnPaint scales a single 8-bit bitmap to fit the client area. Three 64000-byte images
 * work together. back holds the loaded picture, tausta is the bitmap that every draw routine
 * writes through LockBits, and back2 is a snapshot of tausta taken once terrain and turrets are
 * drawn; back2 is used both to erase moving things and as the collision map. Bombs, bullets,
 * explosions, capsules, flame points and turrets live in fixed pools, and each slot is reused
 * through its in_use flag. Each game step, game() runs those subsystems in a fixed order, and each
 * subsystem erases, moves, collides and then draws. Key handlers only set flags, which
 * chkkeystates turns into velocity after every step. The counters briefing, levelentry,
 * nextlevelcnt, next, dead and totalquit sequence the briefing, level intro, level exit, life loss
 * and game over.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Aliens2005
{
	/// <summary>
	/// The form owns all game state; Main creates one instance, shows it and runs the message loop
	/// on it.
	/// </summary>
	internal class CAliens : System.Windows.Forms.Form
	{

		/// <summary>
		/// Base of every pooled object. X,Y is the current position and Ox,Oy the previous one,
		/// which is kept so the last drawn pixel or sprite can be erased. Xv,Yv is added by the
		/// move routines, and the new* routines read In_use when searching for a free slot.
		/// </summary>
		private class CGameObject
		{
			protected float X;
			protected float Y;
			protected float Ox;
			protected float Oy;
			protected float Xv;
			protected float Yv;

			protected bool In_use;

			public float x
			{
				get
				{
					return X;
				}
				set
				{
					X = value;
				}
			}

			public float y
			{
				get
				{
					return Y;
				}
				set
				{
					Y = value;
				}
			}

			public float ox
			{
				get
				{
					return Ox;
				}
				set
				{
					Ox = value;
				}
			}

			public float oy
			{
				get
				{
					return Oy;
				}
				set
				{
					Oy = value;
				}
			}

			public float xv
			{
				get
				{
					return Xv;
				}
				set
				{
					Xv = value;
				}
			}

			public float yv
			{
				get
				{
					return Yv;
				}
				set
				{
					Yv = value;
				}
			}
			
			public bool in_use
			{
				get
				{
					return In_use;
				}
				set
				{
					In_use = value;
				}
			}
		}

		/// <summary>
		/// The player's craft. anmcnt and curanm cycle the propeller frames 0..2, and bombcnt
		/// counts up toward bombspd to gate bomb drops. godmode counts down steps of
		/// invulnerability, and flamecnt paces the exhaust.
		/// </summary>
		private class ufof : CGameObject
		{
			public int anmcnt;
			public int curanm;
			public int bombspd;
			public int godmode;
			public int lives;
			public int bombcnt;
			public int flamecnt;

			public ufof() : base()
			{
				lives = laiffit;
				// bombspd is the number of steps between bombs. It is 45 normally, the rapid
				// capsule sets it to 10, and Timer_Tick restores 45 whenever a life is lost.
				bombspd = 45;

				base.X = 0;
				base.Y = 0;
			}
			
		}

		private class bombs : CGameObject
		{
			public bombs() : base()
			{
				base.In_use = false;
			}
		}

		/// <summary>
		/// curspr is the explosion frame 0..5. ospr holds the frame from before the latest
		/// animatexplos call, so the explosion is only cleared and redrawn when the frame actually
		/// changed.
		/// </summary>
		private class explos : CGameObject
		{
			public int anmcnt;
			public int curspr;
			public int ospr;

			public explos() : base()
			{
				base.In_use = false;
			}
		}

		private class turreti : CGameObject
		{
			public turreti() : base()
			{
				base.In_use = false;
			}
		}

		private class bulletti : CGameObject
		{
			public bulletti() : base()
			{
				base.In_use = false;
			}
		}

		/// <summary>
		/// style is life, shield or rapid, chosen at random in newcapsel. It also picks the sprite,
		/// which is style+9.
		/// </summary>
		private class goodie : CGameObject
		{
			public int style;

			public goodie() : base()
			{
				base.In_use = false;
			}
		}

		/// <summary>
		/// cnt is the age in moves since spawning. It decides both when the point dies and its
		/// palette index.
		/// </summary>
		private class flamep : CGameObject
		{
			public int cnt;

			public flamep() : base()
			{
				base.In_use = false;
			}
		}

		private const float accel = 0.02F;			//ufon kiihtyvyys
		private const float brake = 0.005F;			//jarrutus
		private const int anmspd = 10;				//animaation nopeus
		/// <summary>
		/// Each pool array gets max+1 slots and is walked 0..max inclusive, so maxbombs 10 gives 11
		/// bombs and maxbullets 500 gives 501 bullets.
		/// </summary>
		private const int maxbombs = 10;			//maksimi montako pommia samaan aikaan normaalisti
	   	private const int maxexplos = 15;			//samaan aikaan nakyvat rajahdykset
		private const int explospd = 5;				//rajahdyksen animaation nopeus
		private const int maxturrets = 30;			//montako tykkia
		private const int maxbullets = 500;			//montako tykkien luotia
		private const int firespd = 100;			//tykkien tulitustiheys
		private const int maxcaps = 5;				//maksimi bonukset
		/// <summary>
		/// These bonus types are compared against goodie.style.
		/// </summary>
		private const int life = 0;					//bonustyyppi
		private const int shield = 1;				//bonustyyppi
		private const int rapid = 2;				//bonustyyppi
		/// <summary>
		/// A chance of one in tuuri per step: random*600 truncated must come out as exactly 1.
		/// </summary>
		private const int tuuri = 600;				//bonuksen todennakoisyys
		/// <summary>
		/// A palette index strictly between these two values counts as solid in every collision
		/// test on back2 and tausta. The outline color 27 and turretcol 28 both fall inside that
		/// range.
		/// </summary>
		private const int collcolmin = 10;
		private const int collcolmax = 120;
		/// <summary>
		/// Besides the pool size, this value is also the lifetime of a flame point in move_flamep.
		/// </summary>
		private const int maxflamep = 10;			//ufon pyrstolieskan pisteita
		private const int flamedel = 3;				//ufon pyrstolieskan viive
		private const int turretcol = 28;			//tykin varimerkki
		/// <summary>
		/// levelentrydelay counts timer ticks, while levelexitdelay counts game steps in game().
		/// </summary>
		private const int levelentrydelay = 100;	//levelin aloituksen viive
		private const int levelexitdelay = 100;		//levelin paatyksen viive
		private const int laiffit = 5;				//hengenpaikkojen alkumaara

		private const string Version = "v1.0";

		// game timer, controls flowrate
		private System.Windows.Forms.Timer Clock;

		/// <summary>
		/// Playback calls are guarded by iSoundsOn and listener or source positioning by
		/// iSoundSystemOK, so neither kind runs once construction of this object has failed.
		/// </summary>
		private managed_vss.m_Aanirajapinta iSND;

		// sound resource ids
		private int iDropBombSound;
		private int iTurretFireSound;
		private int iTurretExplodeSound;
		private int iBombExplodeSound;

		// sound source ids
		private int[] iTurretSource;
		private int	iDropBombSource;
		private int iTurretExplodeSource;
		private int iBombExplodeSource;

		/// <summary>
		/// iSoundSystemOK is false when the sound interface could not be created. iSoundsOn is the
		/// menu toggle and is forced false in that case.
		/// </summary>
		private bool iSoundSystemOK;
		private bool iSoundsOn;

		/// <summary>
		/// Holds 1920 bytes, which is 6 rows of 320. Sprite n occupies columns n*11 to n*11+9 of
		/// every row (see drawspr).
		/// </summary>
		byte[] spr;		// larger sprite array

		/// <summary>
		/// The loaded picture. Crater and chip code copies it back into tausta and back2, so
		/// removed ground shows this image instead.
		/// </summary>
		private byte[] back;	//tausta
		/// <summary>
		/// A copy of tausta taken at the end of FormatLevel. The clear routines restore pixels from
		/// it, and every collision reads it; draw_hole and impacts write back into it so that
		/// damage stops counting as terrain.
		/// </summary>
		private byte[] back2;	//piirtotausta

		private ColorPalette	mainpalette;	// main palette
		/// <summary>
		/// A 320x200 8bpp indexed bitmap. All drawing goes here and OnPaint scales it to the
		/// window.
		/// </summary>
		private Bitmap			tausta;	// Used as back buffer
		
		private explos[] explo;
		private bombs[] bomb;
		private turreti[] turret;
		private bulletti[] bullet;
		private goodie[] capsel;
		private flamep[] flame;

		private ufof ufo;

		bool next, dead;		// begin next level, is ufocrashed
		int level;
		/// <summary>
		/// Starts as the highest turret index placed and drops by one per kill, so it reaches -1
		/// once every turret is gone.
		/// </summary>
		int turrets;
		/// <summary>
		/// a serves as the loop index in drawexplos, drawbombs and clearbombs. crashcount is 0
		/// while flying and counts crash animation steps otherwise.
		/// </summary>
		int a,crashcount;
		
		Random random;

		/// <summary>
		/// Marks the start of the current frame-rate measuring window used in Timer_Tick.
		/// </summary>
		private DateTime iTime;

		private bool LeftKeyState = false;
		private bool RightKeyState = false;
		private bool UpKeyState = false;
		private bool DownKeyState = false;
		private bool FireKeyState = false;

		/// <summary>
		/// The number of game steps to run on the next tick. Timer_Tick raises it when too few
		/// ticks arrived, so game speed is kept up on slow timers.
		/// </summary>
		private int SkipFrames = 0;
		private int iFrameCount = 0;

		/// <summary>
		/// The difference between window height and client height, measured in the constructor.
		/// Resizing adds it so the client area gets the exact chosen height.
		/// </summary>
		private int TopMenuHeight = 0;

		private bool boost = false;

		/// <summary>
		/// levelentry counts ticks of the level intro caption while it is above 0. nextlevelcnt
		/// counts game steps after the last turret dies while it is above 0.
		/// </summary>
		private int levelentry = 0;
		private int nextlevelcnt = 0;
		/// <summary>
		/// briefing is 1 at start, becomes 2 after one tick, and 0 once any key is pressed.
		/// </summary>
		private int briefing = 1;
		/// <summary>
		/// totalquit is 0 during play. It is set to 1 when the last life is lost and climbs to 3,
		/// which stops repaints.
		/// </summary>
		private int totalquit = 0;

		private MainMenu mainMenu;					//kunnon Menu
		private MenuItem[] IntModes;				//interpolaatiomenu
		private MenuItem[] ScreenSizes;				//ruutukoko menut
		private MenuItem MenuSoundOn,MenuSoundOff;	//aanet paalle/pois

		/// <summary>
		/// The interpolation used when OnPaint scales the 320x200 image. It is changed from the
		/// menu.
		/// </summary>
		private InterpolationMode IntMode;



		// get system color palette with given number of maximum colors
		protected ColorPalette GetColorPalette( uint nColors )
		{
			// Picks the smallest indexed format that fits: 1bpp for 2 colors or fewer, 4bpp up to
			// 16, and 8bpp otherwise, so 0x100 yields a 256-entry palette. ColorPalette has no
			// public constructor, so the palette is taken from a throwaway bitmap.
			PixelFormat pxf = PixelFormat.Format1bppIndexed;

			if ( nColors > 2 )
				pxf = PixelFormat.Format4bppIndexed;
			if ( nColors > 16 )
				pxf = PixelFormat.Format8bppIndexed;

			// create temporary 1 pixel bitmap
			Bitmap tmpBmp = new Bitmap( 1, 1, pxf );
			// get its palette
			ColorPalette ret = tmpBmp.Palette;
			// dispose it
			tmpBmp.Dispose( );

			return (ret);
		}

		// loads data from disk and converts to main palette
		private void loadspr()
		{	
			// Both files share one layout: a 10-byte header that is skipped, then 768 palette
			// bytes, then raw pixels. The pixel count is the length of the target array, so spr
			// and back must already be allocated, which the constructor does first.
			byte[] tmp	= new byte[10];
			byte[] pal	= new byte[256*3];

			
			BinaryReader sprreader = new BinaryReader(new FileStream("sprite.sci",FileMode.Open,FileAccess.Read));

			tmp		= sprreader.ReadBytes(tmp.Length);
			pal		= sprreader.ReadBytes(pal.Length);

			// Main sprite array
			spr		= sprreader.ReadBytes(spr.Length);

			sprreader.Close();
			
			// Read background also and convert the palette
			BinaryReader backreader = new BinaryReader(new FileStream("night.sci",FileMode.Open,FileAccess.Read));

			tmp		= backreader.ReadBytes(tmp.Length);		
			// This read overwrites the sprite file's palette, so the colors built below come from
			// the background file.
			pal		= backreader.ReadBytes(pal.Length);	

			// Background picture
			back		= backreader.ReadBytes(back.Length);

			backreader.Close();



			// little trick to get a color palette

			mainpalette = GetColorPalette( 0x100 );

			// set our custom colors to the palette
			for( int i = 0; i < 0x100; i++ )
				mainpalette.Entries[i] = Color.FromArgb(pal[(i*3)]*4, pal[(i*3)+1]*4,pal[(i*3)+2]*4);

			// Bitmap.Palette returns a copy, so the edited entries only take effect through this
			// assignment. Each component is the file byte times 4, so 63 becomes 252; a byte above
			// 63 would exceed 255 and FromArgb would throw.
			tausta.Palette = mainpalette;
		}

		// Fast Set Pixel Routine
		private unsafe void pixeli(int x, int y, byte color)
		{
			// Every call locks and unlocks the whole bitmap for one byte. Coordinates outside
			// 0..319 by 0..199 are dropped without drawing.
			if (x<0 || x>319 || y<0 || y>199)
				return;

			// Lock the bitmap's bits for system buffer
			BitmapData bmpData = null;

			try
			{
				bmpData = tausta.LockBits(new Rectangle(0,0,tausta.Width,tausta.Height),ImageLockMode.WriteOnly,tausta.PixelFormat);
				byte* pIn = (byte *) bmpData.Scan0.ToPointer();
				// With width 320 and one byte per pixel, Stride is 320. That is why the bulk copy
				// routines can treat the image as 64000 consecutive bytes.
				pIn[y*bmpData.Stride + x] = color;
			}
			finally
			{
				// Ensure that the bitmap is unlocked.
				if (bmpData != null)
					tausta.UnlockBits(bmpData);
			}
		}

		// Fast Read Pixel Routine
		private unsafe byte getcolor(int x, int y)
		{
			// Off-screen reads return 0, which is below collcolmin, so callers see empty sky
			// there.
			if (x<0 || x>319 || y<0 || y>199)
				return(0);

			// Lock the bitmap's bits for system buffer
			BitmapData bmpData = null;
			byte retval;
			try
			{
				bmpData = tausta.LockBits(new Rectangle(0,0,tausta.Width,tausta.Height),ImageLockMode.ReadOnly,tausta.PixelFormat);
				byte* pIn = (byte *) bmpData.Scan0.ToPointer();
				retval = pIn[y*bmpData.Stride + x];
			}
			finally
			{
				// Ensure that the bitmap is unlocked.
				if (bmpData != null)
					tausta.UnlockBits(bmpData);
			}
			return(retval);
		}

		// Copies specified number of bytes from source to tausta
		private unsafe void CopyToTausta(byte[] source, int s_offset, int t_offset, int length)
		{
			// Lock the bitmap's bits for system buffer
			BitmapData bmpData = null;
			try
			{
				bmpData = tausta.LockBits(new Rectangle(0,0,tausta.Width,tausta.Height),ImageLockMode.WriteOnly,tausta.PixelFormat);
				byte* pIn = (byte *) bmpData.Scan0.ToPointer();

				int i, j;

				// Offsets are linear indices (y*320+x). A byte is copied only when both indices
				// lie in 0..63999, so a span running off either image is clipped byte by byte
				// instead of throwing.
				for (i=t_offset, j=s_offset; i<(length+t_offset); i++, j++)
					if (i>=0 && i<64000 && j>=0 && j<64000)
						pIn[i] = source[j];	
			}
			finally
			{
				// Ensure that the bitmap is unlocked.
				if (bmpData != null)
					tausta.UnlockBits(bmpData);
			}
		}

		// Stores whole 64k image from tausta to given array
		private unsafe void CopyFromTausta(byte[] target)
		{
			// Lock the bitmap's bits for system buffer
			BitmapData bmpData = null;
			try
			{
				bmpData = tausta.LockBits(new Rectangle(0,0,tausta.Width,tausta.Height),ImageLockMode.ReadOnly,tausta.PixelFormat);
				byte* pIn = (byte *) bmpData.Scan0.ToPointer();
				// target must hold at least 64000 bytes. The constructor allocates back2 at
				// exactly that size.
				for (int i=0; i<64000; i++)
					target[i] = pIn[i];
			}
			finally
			{
				// Ensure that the bitmap is unlocked.
				if (bmpData != null)
					tausta.UnlockBits(bmpData);
			}
		}

		private void fill_background(byte col)
		{
			// For each column, it walks upward from row 199 and paints until it meets an outline
			// pixel of index 27, drawn by do_the_background, or reaches row 0. Row 0 is never
			// painted. The color is col plus one for every 5 rows above the bottom: with col 88,
			// y=199 gives 88 and y=150 gives 98.
			for (int x=0; x<320; x++)
				for (int y=199; (getcolor(x,y)!=27) && (y>0); y--)
				{
					byte pisteenvari = (byte)(col+((200-y)/5));
					
					// At the lowest row of each band, such as y=195 where (200-y)/5 is 1 but
					// (199-y)/5 is 0, about one pixel in five takes the index one lower. This
					// dithers the band edge.
					if(((col+((200-y)/5))!=((col+((200-y-1)/5)))) && (((int)(random.NextDouble()*5))==1))
						pisteenvari--;

					pixeli(x, y, pisteenvari);
				}
		}

		// Bresenham's line algorithm
		private void line(int x, int y, int x2, int y2, byte col)
		{
			// xx and xy are the step signs, and wx and wy are the absolute spans. The longer axis
			// steps on every pixel, while the error term w decides when the shorter axis steps;
			// both endpoints are plotted.
			int w,wx,wy,dx1,dy1,xx=0,xy=0;
			
			if (x<x2)
			{
				xx = 1;
				wx = (x2)-x;
			}
			else
			{
				xx = -1;
				wx = (x)-x2;
			}

			if (y<y2)
			{
				xy = 1;
				wy = y2-y;
			}
			else
			{
				xy = -1;
				wy = y-y2;
			}

			pixeli(x,y,col);

			// Example for (0,0) to (4,2): wx=4, wy=2, dx1=-4, dy1=4, w=0. The steps plot
			// (1,1),(2,1),(3,2),(4,2) as w alternates between -4 and 0.
			if (wx>wy) 
			{
				dx1 = (wy-wx)*2;
				dy1 = wy*2;
				w = dy1-wx;

				while (x!=x2)
				{
					if (w>=0)
					{
						y = y+xy;
						w = w+dx1;
					}
					else
						w = w+dy1;

					x = x + xx;
					pixeli(x,y,col);
				}
			}
			else
			{
				dx1 = (wx-wy)*2;
				dy1 = wx*2;
				w = dy1-wy;

				while (y!=y2)
				{
					if (w>=0)
					{
						x = x+xx;
						w = w+dx1;
					}
					else
						w = w+dy1;

					y = y + xy;
					pixeli(x,y,col);
				}
			}	
		}

		// Generate background terrain
		private void do_the_background(int horiz, int bump)
		{				
			// Builds the skyline in segments of 32 columns. Each segment is z*sin(i/10) for i
			// 0..31, roughly half a sine period, so it starts and ends near horiz. z is random,
			// and the segment bulges either up or down.
			int z;

			int x = 0;
			float y = 0;
			int orig_y;
			while (x<320)
			{
						
				bool isNega = false;

				// Screen y grows downward, so a negated segment is a hill up to bump pixels tall,
				// while the others are dips up to bump/2 deep. FormatLevel passes horiz 150 and
				// bump 50..99, so hilltops can reach about row 51.
				if( (random.NextDouble()*10)<5 )
					isNega = true;

				if (isNega == true)
					z = (int)(random.NextDouble()*bump);
				else
					z = (int)(random.NextDouble()*(bump/2));
				
				for (int i=0; i<=31; i++)
				{
					orig_y = (int)y;

					y = (z*(float)Math.Sin(i/10f));

					if (isNega == true)
						y = -y;

					y = y + horiz;

					// Consecutive columns are joined with a line in color 27, so steep slopes
					// leave no gaps for fill_background to leak through. orig_y carries the last y
					// across segments, so each segment connects to the previous one; column 0 has
					// no predecessor and is skipped.
					if (x>0)
						line(x-1,orig_y,x,(int)y,27);

					x++;					
				}
			}
		}

		// Draw sprite to screen
		private void drawspr(int x, int y, int num)
		{
			// Sprites are 10 wide and 6 high, and index 0 is transparent. Here bx walks rows and
			// by walks columns. Indices used: 0..2 are ufo frames, 3..7 explosion and crash
			// frames, 8 the turret, and 9..11 the capsules, so num 8 reads sheet columns 88..97.
			num *= 11;

			
			for (int bx=0; bx<=5; bx++)
				for (int by=0; by<=9; by++)
					if (spr[(bx*320)+(by+num)]!=0)
						pixeli(by+x,bx+y,spr[(bx*320)+(by+num)]);
		}

		// Clear sprite from screen
		private void clearspr(int x, int y)
		{		
			// Restores the 10x6 box at (x,y) from back2 one row at a time, undoing a drawspr at
			// the same position.
			for (int by=0; by<=5; by++)
				CopyToTausta(back2,((by+y)*320)+x,((by+y)*320)+x,10);
		}

		// Get distance between two points
		private float dist(int x1, int y1, int x2, int y2)
		{
			return((float)Math.Sqrt((x2-x1)*(x2-x1)+(y2-y1)*(y2-y1)));
		}

		// Blast a hole into the terrain
		private void draw_hole(int x, int y, int rad)
		{
			// Restores a crater from back into both tausta and back2. For angles 270 down to 90
			// degrees, cos is non-positive, so dx is the left offset and the run is 2|dx| wide at
			// row y+ay. The horizontal radius is 1.2 times rad. For example, rad 6 at 180 degrees
			// copies 14 pixels starting at x-7 on row y.
			int dx,ay;

			for (int i=270; i>=90; i--)
			{
				dx = (int)(rad*1.2f*Math.Cos(i/360f*2f*Math.PI));
				ay = (int)(rad*Math.Sin(i/360f*2f*Math.PI));

				int width = Math.Abs(dx*2);

				// Clips on the left: the run is shortened by the part that lies left of column 0
				// and starts at column 0.
				if (dx+x<0)
				{
					width = width-Math.Abs(dx+x);
					dx = -x;
				}

				// Clips on the right: the run is shortened by the amount that reaches column 320
				// or beyond.
				if (dx+x+width>319)
					width = width-((dx+x+width)-320);

				// The ptr check rejects runs whose start lies above or below the image;
				// CopyToTausta additionally clips each byte.
				int ptr = ((ay+y)*320)+(dx+x);

				if (ptr>=0 && ptr<64000)
				{
					CopyToTausta(back,ptr,ptr,width);
					// Updating back2 as well makes the crater count in collision tests and keeps
					// later erases from restoring the old ground.
					Array.Copy(back,ptr,back2,ptr,width);
				}
			}
		}

		// Check if ufo have hit the terrain
		private bool ufocoll()
		{
			// Tests every non-transparent pixel of sprite 0 at the ufo position against back2; it
			// always uses that frame, whatever the current propeller frame is. On the first solid
			// pixel it passes the point to chkturrets, so ramming a turret also destroys it. It
			// then plays the explosion sound and returns true.
			int ux = (int)ufo.x;
			int uy = (int)ufo.y;

			for (int vx=0; vx<=5; vx++)
				for (int vy=0; vy<=9; vy++)
				{
					if (spr[vx*320+vy] != 0)
					{
						int temp = ((vx+uy)*320)+(vy+ux);					
						
						// moveufo clamps x to 0..310 and y to 0..194 before this runs, which with
						// the 10x6 box keeps temp inside back2.
						if ((vy+ux<320) && (vx+uy<200)  &&
							(back2[temp]>collcolmin) && (back2[temp]<collcolmax))
						{
							chkturrets(vy+ux,vx+uy);

							if(iSoundsOn == true)
								iSND.m_SoitaAanilahde(iBombExplodeSource);

							return(true);
						}
					}
				}
			return(false);
		}

		// Ufo-crash
		private void crash()
		{
			// The first call after a hit (from moveufo or chkbullufo) moves crashcount from 0 to
			// 1. The next call, which game() makes while crashcount is above 0, blasts a crater of
			// radius 6. At 35 it raises dead, and Timer_Tick then takes a life.
			if (crashcount==1)
				draw_hole((int)ufo.x+3,(int)ufo.y+1,6);

			crashcount++;

			if (crashcount>=35)
			{
				dead=true;
				crashcount = 0;
			}
		}

		// Move ufo horizontally and vertically
		private void moveufo()
		{
			// The previous position is stored before anything else, because game() erases the
			// sprite there with clearspr.
			ufo.ox = ufo.x;
			ufo.oy = ufo.y;

			// While crashing, the ufo stays frozen where it hit. Otherwise velocity is capped at
			// ±2 pixels per step, and hitting a screen edge zeroes the velocity on that axis.
			if (crashcount == 0)
			{	
				if (ufo.xv>2)
					ufo.xv = 2;

				if (ufo.xv<-2)
					ufo.xv = -2;

				if (ufo.yv>2)
					ufo.yv = 2;

				if (ufo.yv<-2)
					ufo.yv = -2;

				ufo.x = ufo.x+ufo.xv;
				ufo.y = ufo.y+ufo.yv;

				// ufo bounds detection

				if (ufo.x<0)
				{
					ufo.x=0;
					ufo.xv=0;
				}

				if (ufo.x>310)
				{
					ufo.x=310;
					ufo.xv=0;
				}			

				if (ufo.y<0)
				{
					ufo.y=0;
					ufo.yv=0;
				}

				if (ufo.y>194)
				{
					ufo.y=194;
					ufo.yv=0;
				}			

				// ufo terrain collision detection
			
				if (ufocoll())
					crash();

				// Positions are scaled by 100, the same scale new_turrets uses for turret sources,
				// so sounds are placed relative to the ufo.
				if(iSoundSystemOK == true)
					iSND.m_AsetaKuuntelijanPaikka((ufo.x)*100, (ufo.y)*100, 0);
			}
		}

		// animate ufo propeller
		private void animateufo()
		{
			// The frame advances every anmspd+1 = 11 steps, cycling 0, 1, 2, 0.
			if (ufo.anmcnt < anmspd)
				ufo.anmcnt++;
			else
			{
				if (ufo.curanm < 2)
					ufo.curanm++;
				else
					ufo.curanm = 0;

				ufo.anmcnt = 0;
			}
		}

		// creates new explosion graphic object
		private void newexplo(int x, int y)
		{
			// Linear search for a free slot. When all maxexplos+1 slots are busy, i stops at the
			// last index and the request is dropped because that slot is still in use.
			int i=0;

			while((explo[i].in_use) && (i<maxexplos))
				i++;

			if (explo[i].in_use==false)
			{			
				explo[i].in_use=true;
				explo[i].x = x;
				explo[i].y = y;
				explo[i].curspr = 0;
			}
		}

		// loop throug current explosions and animate
		private void animatexplos()
		{
			for (int i=0; i<=maxexplos; i++)
			{
				if (explo[i].in_use)
				{
					// ospr records the frame before this step. Every explospd+1 = 6 steps curspr
					// advances, and when it passes 5 the slot is freed.
					explo[i].ospr = explo[i].curspr;

					if (explo[i].anmcnt<explospd)
						explo[i].anmcnt++;
					else
					{
						explo[i].anmcnt = 0;
						explo[i].curspr++;

						if (explo[i].curspr>5)
							explo[i].in_use = false;
					}
				}
			}
		}

		// Draw explosions to real screen
		private void drawexplos()
		{
			for (a=0; a<=maxexplos; a++)
			{
				// Frames 0..4 are drawn as sprites 3..7. Frame 5 is only cleared by clearexplos,
				// which erases the last picture one step before the slot is freed.
				if ((explo[a].in_use) && (explo[a].ospr!=explo[a].curspr)
					&& (explo[a].curspr<5))
					drawspr((int)explo[a].x,(int)explo[a].y,explo[a].curspr+3);
			}
		}

		// Clear explosions from real screen
		private void clearexplos()
		{
			for (int i=0; i<=maxexplos; i++)
			{
				if ((explo[i].in_use) && (explo[i].ospr!=explo[i].curspr))
					clearspr((int)explo[i].x,(int)explo[i].y);
			}
		}

		// The explosions are here
		private void explosio()
		{
			// Animation runs first so that ospr and curspr describe this step's change. Clearing
			// then runs before drawing so the new frame is not erased.
			animatexplos();
			clearexplos();
			drawexplos();
		}

		// Create new bomb object
		private void newbomb()
		{
			// Uses the same free-slot search as newexplo. The bomb appears 5 pixels right of and
			// below the ufo's corner and falls straight down, since movebombs only changes y.
			int i = 0;
			while ((bomb[i].in_use) && (i<maxbombs)) i++;

			if (bomb[i].in_use == false)
			{
				bomb[i].in_use = true;
				bomb[i].x = ufo.x+5;
				bomb[i].y = ufo.y+5;
				bomb[i].yv = 0;

				if(iSoundsOn)
					iSND.m_SoitaAanilahde(iDropBombSource);
			}
		}

		// Loop through bombs, move and check collision
		private void movebombs()
		{
			for (int i=0; i<=maxbombs; i++)
			{
				if (bomb[i].in_use)
				{
					// Fall speed grows by accel (0.02) per step until it reaches 1, which takes
					// about 50 steps.
					if (bomb[i].yv<1)
						bomb[i].yv = bomb[i].yv+accel;

					bomb[i].oy = bomb[i].y;

					bomb[i].y = bomb[i].y+bomb[i].yv;
				}
			}
		}

		// Something hit a turret, do something appropriate
		private void chkturrets(int x, int y)
		{
			// Takes a point from a bomb impact or a ufo collision. Any live turret whose 10x6 box
			// strictly contains the point is removed: a crater of radius 4 or 5 is blasted at its
			// centre, and six explosions are scattered within about ±7 pixels.
			for (int i=0; i<=maxturrets; i++)
			{
				if (turret[i].in_use && (x>turret[i].x && x<(turret[i].x+10) &&
					y>turret[i].y && y<(turret[i].y+6)))
				{
					turret[i].in_use = false;
					draw_hole((int)turret[i].x+5,(int)turret[i].y+3,
						((int)(random.NextDouble()*2)+4));

					turrets--;

					// turrets below zero means every placed turret is gone. Setting nextlevelcnt
					// to 1 starts the exit countdown in game().
					if (turrets<0)
						nextlevelcnt = 1;

					for (int j=0; j<=5; j++)
						newexplo((int)(turret[i].x+((random.NextDouble()*15)-7)),(int)(turret[i].y+((random.NextDouble()*15)-7)));

					if(iSoundsOn)
						iSND.m_SoitaAanilahde(iTurretExplodeSource);
				}
			}
		}
		// Check if bomb have hit the terrain
		private void chkbombcoll()
		{
			
			for (int i=0; i<=maxbombs; i++)
			{	
				if (bomb[i].in_use)
				{
					// A bomb ends on a solid pixel of back2 or once it passes row 195. The
					// explosion is placed at x-5, y-3 so the 10x6 sprite is roughly centred on the
					// impact.
					int temp = ((int)bomb[i].y*320)+(int)bomb[i].x;

					if ((back2[temp]>collcolmin && back2[temp]<collcolmax)
						|| bomb[i].y>195)
					{
						bomb[i].in_use = false;

						newexplo((int)bomb[i].x-5,(int)(bomb[i].y-3));

						chkturrets((int)bomb[i].x,(int)bomb[i].y);

						// One pixel at, left of or right of the impact (offset -1, 0 or +1) is
						// restored from back in both buffers, so repeated bombs gradually chip
						// away ground.
						temp = temp+(int)(random.NextDouble()*3)-1;

						back2[temp] = back[temp];

						CopyToTausta(back,temp,temp,1);

						if(iSoundsOn)
							iSND.m_SoitaAanilahde(iBombExplodeSource);					
					}
				}
			}			
		}

		// Draw bombs to temp screen buffer
		private void drawbombs()
		{
			for (a=0; a<=maxbombs; a++)
				if(bomb[a].in_use)
					pixeli((int)bomb[a].x, (int)bomb[a].y, 15);
		}

		// Clear bombs from temp screen buffer
		private void clearbombs()
		{
			for (a=0; a<=maxbombs; a++)
				if(bomb[a].in_use)
					pixeli((int)bomb[a].x, (int)bomb[a].oy,back2[((int)(bomb[a].oy)*320)+(int)bomb[a].x]);
		}

		// The bombs
		private void thebombs()
		{
			// movebombs must come first because clearbombs erases at the oy it records. Erasing
			// before drawing keeps the new pixel from being wiped.
			movebombs();
			chkbombcoll();
			clearbombs();
			drawbombs();
		}

		// Get ground level y at given x position
		private int get_y(int x)
		{
			// Scans downward from row 0 in tausta until it finds a solid index. new_turrets calls
			// it right after the terrain is drawn, so the result is the top surface row of column
			// x.
			int dy = 0;
			while ((getcolor(x, dy)<collcolmin) || (getcolor(x, dy)>collcolmax))
				dy++;

			return(dy);
		}

		// Compare turrets x positions
		private bool comp(int num, int max)
		{
			// Compares x only. Since y follows from x through get_y, two turrets with equal x
			// would be drawn on top of each other.
			for (int i=0; i<=max; i++)
			{
				if ((i!=num) && (turret[i].x==turret[num].x))
					return(true);
			}
			return(false);
		}

		// Create new turrets
		private void new_turrets(int max)
		{
			// max is the highest index filled, so max+1 turrets are placed. FormatLevel keeps max
			// at 29 or less, so the 30 distinct positions always suffice.
			if (max>maxturrets)
				max = maxturrets;

			for (int j=0; j<=max; j++)
			{
				turret[j].in_use = true;

				// Rolls, then rerolls until no other turret in 0..max shares its x. Positions are
				// multiples of 10 from 10 to 300.
				do
					turret[j].x = ((int)(random.NextDouble()*30))*10+10;
				while (comp(j, max));

				// Placing y 5 rows above the surface row puts the turret sprite's bottom row on
				// the first solid row.
				turret[j].y = get_y((int)turret[j].x+5)-5;

				if(iSoundSystemOK == true)
					iSND.m_AsetaAanilahteenPaikka(iTurretSource[j], turret[j].x*100, turret[j].y*100, 0);
			}
		}

		// Draw turrets to temp screen buffer
		private void draw_turrets()
		{
			// FormatLevel draws turrets before copying tausta into back2, so turrets become part
			// of the collision map just like terrain.
			for (int i=0; i<=maxturrets; i++)
				if (turret[i].in_use)
					drawspr((int)turret[i].x,(int)turret[i].y,8);
		}

		// Create new bullet object
		private void new_bullet(int x, int y, float xv, float yv)
		{
			// Same pool search as the other new* routines. With all 501 slots busy, the bullet is
			// not created.
			int i = 0;

			while (bullet[i].in_use && i<maxbullets)
				i++;

			if (!bullet[i].in_use)
			{
				bullet[i].in_use = true;

				bullet[i].x = x;
				bullet[i].y = y;
				bullet[i].xv = xv;
				bullet[i].yv = yv;					
			}
		}

		// Move bullets
		private void move_bullets()
		{
			for (int i=0; i<=maxbullets; i++)
			{
				if (bullet[i].in_use)
				{
					bullet[i].ox = bullet[i].x;
					bullet[i].oy = bullet[i].y;
					bullet[i].x = bullet[i].x+bullet[i].xv;
					bullet[i].y = bullet[i].y+bullet[i].yv;
				}
			}
		}

		// Clip bullets
		private void chkbullbord()
		{
			for (int i=0; i<=maxbullets; i++)
			{
				if (bullet[i].in_use)
				{
					// A bullet is dropped at or past any edge, including x or y equal to 0. This
					// keeps the back2 indices computed in chkbullcoll and clear_bullets inside
					// 0..63999.
					if (bullet[i].x<=0 || bullet[i].x>319 ||
						bullet[i].y<=0 || bullet[i].y>199)
						bullet[i].in_use = false;
				}
			}
		}

		// Check if bullets have hit something
		private void chkbullcoll()
		{
			for (int i=0; i<=maxbullets; i++)
			{	
				if (bullet[i].in_use)
				{
					int temp = ((int)bullet[i].y*320)+(int)bullet[i].x;

					if (back2[temp]>collcolmin && back2[temp]<collcolmax)
					{
						bullet[i].in_use = false;

						// A bullet stops on any solid pixel and chips it away by restoring it from
						// back. Pixels of turretcol are left as they are.
						if (back2[temp]!=turretcol)
						{
							back2[temp] = back[temp];
							CopyToTausta(back,temp,temp,1);
						}
					}
				}
			}			
		}

		// Check if bullets have hit ufo
		private void chkbullufo()
		{
			for (int i = 0; i <= maxbullets; i++)
			{
				if (bullet[i].in_use)
				{
					// The hit box spans x from ufo.x+2 to ufo.x+8 and y from ufo.y to ufo.y+5, all
					// exclusive, so it is narrower than the sprite.
					if (bullet[i].x > ufo.x+2 && 
						bullet[i].x < ufo.x+8 &&
						bullet[i].y > ufo.y &&
						bullet[i].y < ufo.y+5)
					{
						bullet[i].in_use = false;
						
						crash();			
				
						if(iSoundsOn == true)
							iSND.m_SoitaAanilahde(iBombExplodeSource);					
					}
				}
			}
		}

		// Actual drawing commands
		private void draw_bullets()
		{
			for (int i = 0; i <= maxbullets; i++)
				if (bullet[i].in_use)
					pixeli((int)bullet[i].x, (int)bullet[i].y, 15);
		}

		// Erase bullets
		private void clear_bullets()
		{
			for (int i = 0; i <= maxbullets; i++)
				if (bullet[i].in_use)
				{
					int temp = (((int)bullet[i].oy)*320)+(int)bullet[i].ox;
					pixeli((int)bullet[i].ox,(int)bullet[i].oy, back2[temp]);
				}
		}

		// Angle between turret and ufo in degrees
		private float get_fire_angle(int num)
		{
			// Atan of dy/dx only covers -90..90 degrees, so 180 is added when the ufo lies to the
			// right. For example, with the ufo 20 pixels right and level, atan gives 0, the result
			// is 180, and turret_fire adds another 180; the resulting 360 gives cos 1, so the
			// bullet moves in +x toward the ufo.
			float dx = ufo.x+2-turret[num].x;
			float dy = ufo.y-turret[num].y;

			float ret = (float)(Math.Atan(dy/dx)*360/2/Math.PI);

			if (ufo.x+2>turret[num].x)
				ret = ret+180;

			return(ret);
		}

		// Tykin tuliattamisen hallinta
		private void turret_fire()
		{
			for (int i=0; i<=maxturrets; i++)
			{	
				// Each live turret fires with a chance of one in firespd (100) per step. The
				// bullet moves 1.2 pixels per step along the angle and starts 5 pixels into the
				// turret's top row.
				if (turret[i].in_use)
					if ((int)(random.NextDouble()*firespd)==1)			
					{

						float ang = get_fire_angle(i);

						ang += 180;

						float x = (float)Math.Cos(ang/360f*2f*Math.PI)*1.2f;
						float y = (float)Math.Sin(ang/360f*2f*Math.PI)*1.2f;					
						
						new_bullet((int)turret[i].x+5, (int)turret[i].y, x, y);

						if(iSoundsOn)
							iSND.m_SoitaAanilahde(iTurretSource[i]);
					}
			}			
		}

		/// <summary>
		/// The order is: fire, move, erase the old pixel at ox/oy, drop off-screen bullets, hit
		/// terrain, hit the ufo (skipped while godmode is above 0), then draw. Because erasing
		/// comes before the border check, a bullet leaving the screen still has its last pixel
		/// removed.
		/// </summary>
		private void turret_action()
		{
			turret_fire();
			move_bullets();
			clear_bullets();
			chkbullbord();
			chkbullcoll();

			if (ufo.godmode==0)
				chkbullufo();

			draw_bullets();
		}

		private void newcapsel()
		{
			// The capsule enters at row 0 with x in 0..310 and a random style of 0, 1 or 2. When
			// every slot is busy, nothing is created.
			int i=0;
			while((capsel[i].in_use) && (i<maxcaps)) i++;

			if (capsel[i].in_use==false)
			{
				capsel[i].in_use = true;
				capsel[i].x = (float)random.NextDouble()*310;
				capsel[i].y = 0;
				capsel[i].style = (int)(random.NextDouble()*3);
			}
			
		}

		private void movecapsels()
		{
			for (int i=0; i<=maxcaps; i++)
			{
				if (capsel[i].in_use)
				{
					capsel[i].oy = capsel[i].y;
					capsel[i].ox = capsel[i].x;
					capsel[i].y++;

					if (capsel[i].y>190)
						capsel[i].in_use = false;
				}
			}
		}

		private void drawcapsels()
		{
			for (int i=0; i<=maxcaps; i++)
			{
				if (capsel[i].in_use)
					drawspr((int)capsel[i].x,(int)capsel[i].y,capsel[i].style+9);
			}
		}

		private void clearcapsels()
		{
			for (int i=0; i<=maxcaps; i++)
			{
				if (capsel[i].in_use)				
					clearspr((int)capsel[i].ox,(int)capsel[i].oy);
			}
		}

		private void capselscoll()
		{
			for (int i=0; i<=maxcaps; i++)
			{
				if (capsel[i].in_use)
				{
					// Samples back2 at the capsule's offset (+5,+5). A capsule that lands on
					// ground explodes and gives nothing.
					int temp = (int)(capsel[i].y+5)*320+(int)(capsel[i].x+5);

					if (back2[temp]>collcolmin && back2[temp]<collcolmax)
					{
						capsel[i].in_use = false;

						newexplo((int)capsel[i].x,(int)capsel[i].y);
					}
				}
			}			
		}

		// Draw game's lives to the lower screen edge
		private void drawlives()
		{
			// Restores rows 194..199 from back2, then draws one icon for each life beyond the
			// current one, capped at 32. For example, 5 lives draws 4 icons at x 2, 12, 22 and 32.
			for (int i=0; i<=5; i++)
				CopyToTausta(back2,((i+194)*320),((i+194)*320),320);

			for (int i=0; i<=ufo.lives-2; i++)
			{
				if (i<32)
					drawspr(2+(i*10),195,0);			
			}		
		}

		// Check if ufo has collected the capsel
		private void capselgood()
		{
			for (int i=0; i<=maxcaps; i++)
			{
				// A capsule is collected when its centre (x+5, y+3) lies within ufo.x-4..ufo.x+14
				// and ufo.y-3..ufo.y+9.
				if (
					capsel[i].in_use && 
					capsel[i].x+5 > ufo.x-4 && capsel[i].x+5 < ufo.x+14 &&
					capsel[i].y+3 > ufo.y-3 && capsel[i].y+3 < ufo.y+9
					)
				{
					capsel[i].in_use = false;
	
					clearspr((int)capsel[i].x,(int)capsel[i].y);

					// life adds a life and redraws the bottom row. shield gives 1000 steps of
					// invulnerability. rapid lowers the bomb interval to 10 steps until the next
					// life is lost.
					if (capsel[i].style==life)
					{
						ufo.lives++;
						drawlives();
					}
	
					if (capsel[i].style==shield)
						ufo.godmode = 1000;
							
					if (capsel[i].style==rapid)
						ufo.bombspd = 10;									
				}
			}
		}

		// Options sequence
		private void the_capsels()
		{
			if (((int)(random.NextDouble()*tuuri))==1)
				newcapsel();

			// Clearing runs before moving because it erases at ox/oy, which the previous move set
			// to the position where the capsule was last drawn.
			clearcapsels();
			movecapsels();
			capselscoll();
			capselgood();
			drawcapsels();
		}

		// Get a new flamepoint
		private void new_flamep()
		{
			int i=0;
			while(flame[i].in_use && i<maxflamep) i++;

			if (!flame[i].in_use)
			{			
				// A flame point spawns 3 to 6 pixels right of the ufo's corner and 3 rows down.
				flame[i].x = ufo.x+3+(float)random.NextDouble()*3;
				flame[i].y = ufo.y+3;
				flame[i].cnt = 0;
				flame[i].in_use = true;
			}
		}

		// Move flameballs
		private void move_flamep()
		{
			for (int i=0; i<=maxflamep; i++)
			{
				if (flame[i].in_use)
				{
					// Each move erases the point using back2, drops it one row and ages it. A
					// surviving point is redrawn with palette index 220+3*cnt, so cnt 1 gives 223
					// and cnt 10 gives 250.
					pixeli((int)flame[i].x,(int)flame[i].y,back2[((int)flame[i].y*320)+(int)flame[i].x]);
					flame[i].y = flame[i].y+1;
					flame[i].cnt = flame[i].cnt+1;

					if (flame[i].cnt>maxflamep || flame[i].y>199)
						flame[i].in_use = false;

					if (flame[i].in_use)
						pixeli((int)flame[i].x,(int)flame[i].y,(byte)((flame[i].cnt*3)+220));
				}
			}
		}

		// Main routine
		private void flames()
		{
			// game() calls this every flamedel+1 = 4 steps. While any arrow key is held (boost),
			// every call spawns a point; otherwise the chance is one in three.
			if ((((int)(random.NextDouble()*3))==1) || boost)
				new_flamep();

			move_flamep();
		}

		// Main loop for all game actions
		private void game()
		{
			// Timers update first: the shield countdown, the bomb reload count, and after the last
			// turret dies the exit countdown, which sets next after levelexitdelay steps.
			if (ufo.godmode>0)
				ufo.godmode--;
			if (ufo.bombcnt<ufo.bombspd)
				ufo.bombcnt++;

			if (nextlevelcnt > 0)
			{
				nextlevelcnt++;

				if (nextlevelcnt>levelexitdelay)
				{
					nextlevelcnt=0;
					next = true;
				}
			}

			moveufo();
			if (crashcount>0)
				crash();

			the_capsels();
			turret_action();

			// Handle ufo drawing

			animateufo();

			thebombs();

			explosio();

			// The ufo is erased at its old position only after bombs and explosions have drawn. It
			// is redrawn at the end of the step so it stays on top.
			clearspr((int)ufo.ox,(int)ufo.oy);

			if (ufo.flamecnt<flamedel)
				ufo.flamecnt++;
			else
			{
				flames();
				ufo.flamecnt=0;
			}

			if (!dead && crashcount==0)
			{
				if (ufo.godmode==0)
					drawspr((int)ufo.x,(int)ufo.y,ufo.curanm);
				else
				{
					// While shielded, the ufo is drawn only on steps where godmode is divisible by
					// 3. Together with the clearspr above, this makes it blink.
					if (ufo.godmode%3==0)
						drawspr((int)ufo.x,(int)ufo.y,ufo.curanm);
				}
			}

			// Crash frames are (crashcount/10)+4, so crashcount 1..34 shows sprites 4..7; for
			// example, 25 gives 6.
			if (crashcount>0)
				drawspr((int)ufo.x,(int)ufo.y,(crashcount/10)+4);

	
		}

		private void ResetUfo()
		{

			// The ufo is erased where it is, then restarted at the top centre (150,0) at rest,
			// with the lives row redrawn.
			clearspr((int)ufo.x,(int)ufo.y);

			dead = false;
			ufo.x = 150;
			ufo.y = 0;
			ufo.xv = 0;
			ufo.yv = 0;
			drawlives();

			// Gives 150 steps of invulnerability after every respawn and level start.
			ufo.godmode = 150;
		}

		// Create new level
		public void FormatLevel()
		{
			// level+1 turrets are placed (see chkturrets), so the count is capped one below the
			// 30 x positions.
			turrets = level;
			if (turrets>=maxturrets)
				turrets = maxturrets-1;

			// Order matters here. The level starts from back; the outline is drawn and filled
			// below; turrets are placed next, because get_y reads the fresh terrain; finally
			// everything is copied into back2, which becomes the collision map.
			CopyToTausta(back,0,0,64000);
			
			do_the_background(150,((int)(random.NextDouble()*50)+50));
			fill_background(88);

			// The pool elements are created on the first call, since the constructor only
			// allocates the arrays, and later calls just free every slot.
			for (int i=0; i<=maxbombs; i++)
			{
				if (bomb[i] != null)
					bomb[i].in_use = false;
				else
					bomb[i] = new bombs();
			}

			for (int i=0; i<=maxexplos; i++)
			{
				if (explo[i] != null)
					explo[i].in_use = false;
				else
					explo[i] = new explos();
			}

			for (int i=0; i<=maxturrets; i++)
			{
				if (turret[i] != null)
					turret[i].in_use = false;
				else
					turret[i] = new turreti();
			}

			for (int i=0; i<=maxbullets; i++)
			{
				if (bullet[i] != null)
					bullet[i].in_use = false;
				else
					bullet[i] = new bulletti();
			}

			for (int i=0; i<=maxcaps; i++)
			{
				if (capsel[i] != null)
					capsel[i].in_use = false;
				else
					capsel[i] = new goodie();
			}

			for (int i=0; i<=maxflamep; i++)
			{
				if (flame[i] != null)
					flame[i].in_use = false;
				else
					flame[i] = new flamep();
			}

			new_turrets(turrets);
			draw_turrets();

			//koko ruudunpuskuri takaisin

			CopyFromTausta(back2);

			ResetUfo();
					
			next = false;
			// levelentry 1 starts the intro caption. Timer_Tick counts it to levelentrydelay, and
			// game steps are paused until then.
			levelentry = 1;			
			crashcount = 0;
			nextlevelcnt = 0;
		}

		public void Timer_Tick(Object sender, EventArgs eArgs)
		{
			// next is set either in the constructor or by the exit countdown during an earlier
			// tick, which already incremented level, so the level is built here once the briefing
			// has been dismissed.
			if (next && briefing == 0)
				FormatLevel();
			
			// Steps run only during live play: no pending death, no level change, no game over,
			// intro finished and briefing dismissed. Each tick runs one step plus any catch-up
			// steps.
			if (!dead && !next && totalquit == 0 && levelentry == 0 && briefing == 0)
			{	
				SkipFrames++;
				
				while(SkipFrames > 0)
				{
					game();
					// Keys are applied after each step, so input changes velocity for the
					// following step.
					chkkeystates();

					SkipFrames--;
				}
			}

			// Ufo destroyed: lose a life or end the game
			if (dead)
			{
				// Losing a life also cancels the rapid bonus. On the last life, the game-over
				// state is entered and dead is cleared so it is not handled again.
				ufo.bombspd = 45;
				ufo.lives--;
				
				if (ufo.lives<=0)
				{
					totalquit = 1;
					dead=false;
				}
				else
					ResetUfo();
			}

			// Counts the level reached in this tick's steps. The next tick builds it through
			// FormatLevel.
			if (next && briefing == 0 && totalquit == 0)
				level++;

			if (levelentry > 0)
			{
				levelentry++;

				if (levelentry>=levelentrydelay)
				{
					levelentry = 0;
				}
			}

			// briefing moves from 1 to 2 after one tick. Together with the check below, the
			// briefing screen is invalidated once and then left as painted.
			if (briefing > 0 && briefing < 2)
				briefing++;

			if (totalquit > 0 && totalquit < 3)
				totalquit++;

			// No repaints are requested while the briefing, a level intro past its first ticks, or
			// a game-over screen past its first ticks is showing. OnResize can still force one.
			if (briefing < 2 && levelentry < 3 && totalquit < 3)
				base.Invalidate();

			iFrameCount++;

			// When the Milliseconds part of the elapsed time exceeds 100, a new window starts. If
			// fewer than 7 ticks arrived, the shortfall becomes extra steps for the next tick; for
			// example, 5 ticks gives 2 extra steps.
			TimeSpan work = DateTime.Now - iTime;

			if (work.Milliseconds>100)
			{
				iTime = DateTime.Now;

				if (iFrameCount<7)
					SkipFrames = 7-iFrameCount;

				iFrameCount = 0;
			}
		}

		/// <summary>
		/// Left empty so the form never erases behind the image. OnPaint covers the whole client
		/// area every time.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs e)
		{	
		}

		/// <summary>
		/// Requests a repaint so the scaled image follows the new size, even in states where
		/// Timer_Tick stops invalidating.
		/// </summary>
		protected override void OnResize(EventArgs e) 
		{
			//piarustetaa
			base.Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// Every branch scales tausta to the full client area with IntMode. The branches differ
			// only in the text drawn on top, chosen in the order briefing, game over, level intro.
			e.Graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
			e.Graphics.InterpolationMode = IntMode;

			if (briefing > 0)
			{
				// Copying back over tausta first means the briefing shows the plain loaded
				// picture.
				CopyToTausta(back,0,0,64000);
				e.Graphics.DrawImage(tausta, 0, 0, base.ClientSize.Width, base.ClientSize.Height);

				e.Graphics.DrawString("ALIEN BOMBER 2005", new Font("Arial", 10), new SolidBrush(Color.White), 10, 10);
				e.Graphics.DrawString(	"Alien forces are trying to take control on planet earth.\n" + 
										"You are one of their brave pilots and your job is to drop bombs\n"+ 
										"on human defensive turrets from your u.f.o.\n"+
										"Alien mothership randomly drops goodies from orbit to aid you.\n"+
										"So you have your ship, unlimited bombs,\nsome goodies to collect and taste of blood in your mouth!\n"+
										"Do your duty, have no mercy!\n\nKeys:\nArrow keys - move ship\nSpace - drop bombs\nEsc - exit",
										new Font("Arial", 10), new SolidBrush(Color.White), 10, 40);
				e.Graphics.DrawString("PRESS ANY KEY TO START YOUR MISSION!", new Font("Arial", 10), new SolidBrush(Color.White), base.Width/2-150, 400);
			}
			else

			if (totalquit > 0)
			{
				e.Graphics.DrawImage(tausta, 0, 0, base.ClientSize.Width, base.ClientSize.Height);
				e.Graphics.DrawString("GAME OVER", new Font("Arial", 10), new SolidBrush(Color.White), base.Width/2-40, base.Height/2-20);
				e.Graphics.DrawString("You reached LEVEL " + level.ToString(), new Font("Arial", 10), new SolidBrush(Color.White), base.Width/2-65, base.Height/2+5);
				e.Graphics.DrawString("Press ENTER to try again or ESC to exit", new Font("Arial", 10), new SolidBrush(Color.White), base.Width/2-115, base.Height/2+40);
			
			}
			else

			if (levelentry > 0)
			{
				e.Graphics.DrawImage(tausta, 0, 0, base.ClientSize.Width, base.ClientSize.Height);
				e.Graphics.DrawString("LEVEL " + level.ToString(), new Font("Arial", 10), new SolidBrush(Color.White), base.Width/2-30, base.Height/2-20);
			}

			else
			{
				e.Graphics.DrawImage(tausta, 0, 0, base.ClientSize.Width, base.ClientSize.Height);
			}
		}

		public void OnKeyDown(Object sender, KeyEventArgs e)
		{
			// Any key, including the movement keys, dismisses the briefing, and the next tick
			// builds the first level.
			if (briefing > 0)
				briefing = 0;

			switch(e.KeyCode)
			{
				// Escape disposes the form at any time.
				case Keys.Escape:
					this.Dispose();
					break;
				case Keys.Left:
					LeftKeyState = true;
					break;
				case Keys.Right:
					RightKeyState = true;
					break;
				case Keys.Up:
					UpKeyState = true;
					break;
				case Keys.Down:
					DownKeyState = true;
					break;
				case Keys.Space:
					FireKeyState = true;
					break;
				case Keys.Enter:
					// Enter only restarts from the game-over screen, with full lives at level 1.
					// In other states it is simply marked handled.
					if (totalquit > 0)
					{
						ufo.lives = laiffit;
						level = 1;
						totalquit = 0;
						FormatLevel();
					}
					else e.Handled = true;
					break;
				default:
					e.Handled = true;
					break;
			}
		}

		public void OnKeyUp(Object sender, KeyEventArgs e)
		{
			switch(e.KeyCode)
			{
				case Keys.Left:
					LeftKeyState = false;
					break;
				case Keys.Right:
					RightKeyState = false;
					break;
				case Keys.Up:
					UpKeyState = false;
					break;
				case Keys.Down:
					DownKeyState = false;
					break;
				case Keys.Space:
					FireKeyState = false;
					break;
				case Keys.Escape:
					break;
				default:
					e.Handled = true;
					break;
			}
		}

		public void chkkeystates()
		{
			// Each held arrow key changes velocity by accel (0.02) per step, and moveufo caps the
			// result at ±2.
			if (LeftKeyState == true)
				ufo.xv = ufo.xv-accel;

			if (RightKeyState == true)
				ufo.xv = ufo.xv+accel;

			if (UpKeyState == true)
				ufo.yv = ufo.yv-accel;

			if (DownKeyState == true)
				ufo.yv = ufo.yv+accel;

			// bombcnt counts up to bombspd in game(), and each drop resets it, so holding Space at
			// bombspd 45 drops one bomb every 45 steps.
			if (FireKeyState == true)
				if (ufo.bombcnt >= ufo.bombspd)
				{
					ufo.bombcnt = 0;
					newbomb();
				}
			
			// Tässächkatellaan jarruutus

			if (UpKeyState == false && DownKeyState == false)
			{
				// With no vertical key held, yv moves toward zero by brake (0.005) each step;
				// starting from 2, it takes 400 steps to stop. The horizontal axis below works the
				// same way.
				if (ufo.yv<0)
					ufo.yv = ufo.yv+brake;
				else
					ufo.yv = ufo.yv-brake;
			}

			if (LeftKeyState == false && RightKeyState == false)
			{
				if (ufo.xv<0)
					ufo.xv = ufo.xv+brake;
				else
					ufo.xv = ufo.xv-brake;
			}
		 
			// boost makes flames() spawn a point on every call while any arrow key is held.
			if ((LeftKeyState == true) || (RightKeyState == true) || 
				(UpKeyState == true) || (DownKeyState == true))
				boost = true;
			else
				boost = false;
		}

		// IntMode Handler
		public void IntModeHandler(System.Object sender, EventArgs e)
		{
			// The choice is matched on the item text, ampersand included. All items are unchecked
			// and then the sender is checked. The new mode is used at the next paint.
			MenuItem menu = (MenuItem)(sender);

			foreach (MenuItem m in IntModes)
				m.Checked = false;

			if (menu.Text == "&Bicubic")
				IntMode = InterpolationMode.Bicubic;

			if (menu.Text == "&Bilinear")
				IntMode = InterpolationMode.Bilinear;

			if (menu.Text == "&Default")
				IntMode = InterpolationMode.Default;

			if (menu.Text == "&High")
				IntMode = InterpolationMode.High;

			if (menu.Text == "&HighQualityBicubic")
				IntMode = InterpolationMode.HighQualityBicubic;

			if (menu.Text == "&HighQualityBilinear")
				IntMode = InterpolationMode.HighQualityBilinear;

			if (menu.Text == "&Low")
				IntMode = InterpolationMode.Low;

			if (menu.Text == "&NearestNeighbour")
				IntMode = InterpolationMode.NearestNeighbor;

			menu.Checked = true;
		}

		// ScrSize Handler
		public void ScrSizeHandler(System.Object sender, EventArgs e)
		{
			// Sets the outer window size. TopMenuHeight is added to the height so the client area
			// gets the listed resolution; the width is set to the listed value directly. The
			// resize then triggers OnResize, which repaints.
			MenuItem menu = (MenuItem)(sender);

			foreach (MenuItem m in ScreenSizes)
				m.Checked = false;

			if (menu.Text == "&320x200")
			{
				base.Width = 320;
				// Only the height gets the menu offset.
				base.Height = 200 + TopMenuHeight;
			}

			if (menu.Text == "&640x480")
			{
				base.Width = 640;
				base.Height = 480 + TopMenuHeight;
			}

			if (menu.Text == "&800x600")
			{
				base.Width = 800;
				base.Height = 600 + TopMenuHeight;
			}

			if (menu.Text == "&1024x768")
			{
				base.Width = 1024;
				base.Height = 768 + TopMenuHeight;
			}

			menu.Checked = true;
		}

		protected void about(object sender, EventArgs e)
		{
			string tarina =	"Alien Bomber 2005 v1.0\n\n" +

							"This game is a new version of our classic DOS-game Aliens. " +
							"Aliens was originally written in year 1996 without any greater purpose or meaning. " +
							"The game was never really popular and was totally forgotten until these days. " +
							"However the game was fun and addictive to play. " +
							"And these were the main reasons for making this new version!\n\n"+

							"This new game is purely .NET-program and its code is rewritten from Pascal to C#. " +
							"Game's graphics and gameplay are basicly untouched but some improvements were done "+
							"'under the hood'. These new improvements include timer controlled game loop, event based " +
							"key handling and some bug fixes.\n\n" +

							"Actual new features include window-based graphics, sounds, briefing screen and menubar "+
							"with its options. Play hard!\n\n" +

							"Copyright © 2005 Rallevo - http://www.rallevo.example";

			MessageBox.Show(tarina, "About", MessageBoxButtons.OK, MessageBoxIcon.None);
		}
	
		protected void credits(object sender, EventArgs e)
		{
			MessageBox.Show("Alien Bomber 2005 - Credits\n\n"+
							"Staff:\n"+
							"Main coding - Kalle\n" +
							"Sound system - Ville & Kalle\n" +
							"Graphics - Kalle\n"+
							"Sounds - Nemo & Kalle\n"+
							"Testing - Oskari & Ville\n\n"+
							
							"Technical:\n" +
							"GUI - Windows.Forms\n"+
							"Drawing - GDI+\n"+
							"Sound library - OpenAL\n\n" +
							
							"Copyright © 2005 Rallevo - http://www.rallevo.example",
							
							"Credits", MessageBoxButtons.OK, MessageBoxIcon.None);
		}

		// Sounds On Handler
		public void SoundsHandler(System.Object sender, EventArgs e)
		{
			MenuItem menu = (MenuItem)(sender);

			// The sound-on item is disabled when the sound system failed, so iSoundsOn can only
			// become true with a working iSND.
			if (menu.Text == "&Sounds on")
			{
				MenuSoundOn.Checked = true;
				MenuSoundOff.Checked = false;
				
				iSoundsOn = true;
			}

			if (menu.Text == "&Sounds off")
			{
				MenuSoundOn.Checked = false;
				MenuSoundOff.Checked = true;

				iSoundsOn = false;
			}
		}

		public CAliens()
		{
			// Both sound flags start true. If creating iSND throws, both are cleared, nothing is
			// loaded and the sound-on menu item is disabled.
			this.iSoundSystemOK = true;
			this.iSoundsOn = true;

			// luodaan aanijarjestelma
			try
			{
				this.iSND = new managed_vss.m_Aanirajapinta( );
			}
			catch( managed_vss.AanirajapintaException )
			{
				this.iSoundSystemOK = false;
				this.iSoundsOn = false;
			}
			
			// Four samples are loaded, and one source is created for each bomb drop, bomb
			// explosion and turret explosion, plus one per turret slot for firing.
			if(this.iSoundSystemOK)
			{
				// ladataan sample varaa
				this.iDropBombSound = iSND.m_LataaAani( "sounds/dropbomb.wav" );
				this.iTurretFireSound = iSND.m_LataaAani( "sounds/turret.wav" );
				this.iBombExplodeSound = iSND.m_LataaAani( "sounds/bombexplode.wav" );
				this.iTurretExplodeSound = iSND.m_LataaAani( "sounds/turretexplode.wav" );

				// luodaan aanilahteet
				this.iDropBombSource = iSND.m_LuoAanilahde( "dropbomb", this.iDropBombSound );
				this.iBombExplodeSource = iSND.m_LuoAanilahde( "bombexplo", this.iBombExplodeSound );
				this.iTurretExplodeSource = iSND.m_LuoAanilahde( "turretexplo", this.iTurretExplodeSound );

				// asetetaan aanilahteiden parametrit
				this.iSND.m_AsetaAanilahteenToisto( this.iDropBombSource, false);
				this.iSND.m_AsetaAanilahteenToisto( this.iBombExplodeSource, false);
				this.iSND.m_AsetaAanilahteenToisto( this.iTurretExplodeSource, false);

				this.iTurretSource = new int[maxturrets+1];
				for(int i = 0; i <= maxturrets; i++)
				{
					this.iTurretSource[i] = iSND.m_LuoAanilahde( "turret"+i.ToString(), this.iTurretFireSound );
					this.iSND.m_AsetaAanilahteenToisto( this.iTurretSource[i], false);
				}
			}

			// Arrays get max+1 slots to match the inclusive loops. Their elements are created by
			// the first FormatLevel.
			explo = new explos[maxexplos+1];
			bomb = new bombs[maxbombs+1];
			turret = new turreti[maxturrets+1];
			bullet = new bulletti[maxbullets+1];
			capsel = new goodie[maxcaps+1];
			flame = new flamep[maxflamep+1];

			ufo = new ufof();

			random = new Random();

			// loadspr reads exactly these lengths, so these buffers must be allocated before it
			// runs.
			back = new byte[64000];
			back2 = new byte[64000];
			spr = new byte[1920];

			// tausta must exist before loadspr, because loadspr assigns its palette.
			tausta = new Bitmap(320,200,System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
			
			//Init form properties

			this.Text = "Alien bomber 2005 by Rallevo";

			this.Size = new System.Drawing.Size(640, 480);
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			// With these styles the form paints everything itself in OnPaint, with no background
			// erase.
			base.SetStyle(ControlStyles.UserPaint, true);
			base.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			base.SetStyle(ControlStyles.Opaque, true);

			IntMode = InterpolationMode.Default;

			// MainMenu
			mainMenu = new MainMenu();

			// ScreenSize Menu
			MenuItem ss = mainMenu.MenuItems.Add("&ScreenSize");
			ScreenSizes = new MenuItem[4];

			ScreenSizes[0] = new MenuItem("&320x200", new EventHandler(ScrSizeHandler));
			ScreenSizes[1] = new MenuItem("&640x480", new EventHandler(ScrSizeHandler));
			ScreenSizes[1].Checked = true;
			ScreenSizes[2] = new MenuItem("&800x600", new EventHandler(ScrSizeHandler));
			ScreenSizes[3] = new MenuItem("&1024x768", new EventHandler(ScrSizeHandler));
			
			foreach(MenuItem scr in ScreenSizes)
				ss.MenuItems.Add(scr);

			// Interpolation Menu
			MenuItem im = mainMenu.MenuItems.Add("&InterpolationMode");
			IntModes = new MenuItem[8];

			IntModes[0] = new MenuItem("&Bicubic", new EventHandler(IntModeHandler));
			IntModes[1] = new MenuItem("&Bilinear", new EventHandler(IntModeHandler));
			IntModes[2] = new MenuItem("&Default", new EventHandler(IntModeHandler));
			IntModes[2].Checked = true;
			IntModes[3] = new MenuItem("&High", new EventHandler(IntModeHandler));
			IntModes[4] = new MenuItem("&HighQualityBicubic", new EventHandler(IntModeHandler));
			IntModes[5] = new MenuItem("&HighQualityBilinear", new EventHandler(IntModeHandler));
			IntModes[6] = new MenuItem("&Low", new EventHandler(IntModeHandler));
			IntModes[7] = new MenuItem("&NearestNeighbour", new EventHandler(IntModeHandler));

			foreach(MenuItem mode in IntModes)
				im.MenuItems.Add(mode);

			// Sound Menu
			MenuItem sm = mainMenu.MenuItems.Add("&Sounds");
			MenuSoundOn  = new MenuItem("&Sounds on", new EventHandler(SoundsHandler));

			sm.MenuItems.Add(MenuSoundOn);

			MenuSoundOff = new MenuItem("&Sounds off", new EventHandler(SoundsHandler));

			sm.MenuItems.Add(MenuSoundOff);

			// Leaving only the sound-off item usable keeps sound off when no sound system exists.
			if(this.iSoundSystemOK == false)
				MenuSoundOn.Enabled = false;

			if(iSoundsOn)
				MenuSoundOn.Checked = true;
			else
				MenuSoundOff.Checked = true;

			// About menu

			MenuItem ab = mainMenu.MenuItems.Add("&About");
			
			ab.MenuItems.Add(new MenuItem("&About the game", new EventHandler(about)));
			ab.MenuItems.Add(new MenuItem("&Credits", new EventHandler(credits)));
			
			// Assign menu
			this.Menu = mainMenu;

			// Event handlers for keyboard
			this.KeyDown+= new System.Windows.Forms.KeyEventHandler(this.OnKeyDown);
			this.KeyUp+= new System.Windows.Forms.KeyEventHandler(this.OnKeyUp);

			//init variables and load data fo game

			totalquit = 0;

			loadspr();
			
			level = 1;
			// level 1 with next set makes the first tick after the briefing build level 1 without
			// incrementing it.
			next = true;

			// create timer which controls game (flow)rate
			Clock = new System.Windows.Forms.Timer();
			Clock.Interval = 15; // ~ (1000/64)
			// A Windows Forms timer delivers ticks through the message loop, so none arrive before
			// Application.Run starts, even though the handler is attached after Start.
			Clock.Start();
			Clock.Tick += new EventHandler( Timer_Tick );

			iTime = DateTime.Now;

			// Measured after the menu is assigned, so the window height can then be set to give a
			// client area exactly 480 pixels tall.
			TopMenuHeight = base.Height-base.ClientSize.Height;
			
			base.Height = 480+TopMenuHeight;
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			// Create instance of our object
			using(CAliens ALIENS = new CAliens())
			{
				// Show our form
				ALIENS.Show();

				// Run our application
				Application.Run(ALIENS);
			}
		}
	}
}
