/*
 * Wraps OpenAL through P/Invoke so the game can load wav sounds and play them from positions in
 * space. The constructor opens the default device and makes a context current, and every later
 * call relies on that. m_LataaAani turns a wav file into an OpenAL buffer handle, and
 * m_LuoAanilahde attaches that buffer to a new source. The looping, position and play methods then
 * act on that source handle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace managed_vss
{
	// the sound system failed: no OpenAL library or no device
	internal class AanirajapintaException : Exception
	{
		public AanirajapintaException(string msg) : base(msg)
		{
		}
	}

	// aanirajapinta, the game's sound layer over OpenAL
	internal class m_Aanirajapinta
	{
		private const string al = "libopenal.so.1";

		private const int AL_POSITION = 0x1004;
		private const int AL_LOOPING = 0x1007;
		private const int AL_BUFFER = 0x1009;
		private const int AL_NONE = 0;

		[DllImport(al)] private static extern IntPtr alcOpenDevice(string name);
		[DllImport(al)] private static extern IntPtr alcCreateContext(IntPtr dev, int[] attr);
		[DllImport(al)] private static extern void alcMakeContextCurrent(IntPtr ctx);
		[DllImport(al)] private static extern void alDistanceModel(int model);
		[DllImport(al)] private static extern void alGenBuffers(int n, out int buf);
		[DllImport(al)] private static extern void alBufferData(int buf, int format, byte[] data, int size, int freq);
		[DllImport(al)] private static extern void alGenSources(int n, out int src);
		[DllImport(al)] private static extern void alSourcei(int src, int param, int value);
		[DllImport(al)] private static extern void alSource3f(int src, int param, float x, float y, float z);
		[DllImport(al)] private static extern void alSourcePlay(int src);
		[DllImport(al)] private static extern void alListener3f(int param, float x, float y, float z);

		// opens the default device and makes its context current
		public m_Aanirajapinta()
		{
			IntPtr dev;

			try
			{
				// The library is loaded at this first imported call, so a missing library shows up
				// here as DllNotFoundException; null asks for the default device.
				dev = alcOpenDevice(null);
			}
			catch (DllNotFoundException e)
			{
				throw new AanirajapintaException(e.Message);
			}

			if (dev == IntPtr.Zero)
				throw new AanirajapintaException("no sound device");

			alcMakeContextCurrent(alcCreateContext(dev, null));

			// the game's positions lie far apart: no attenuation, they only give direction
			alDistanceModel(AL_NONE);
		}

		// loads a PCM wav file into a buffer
		public int m_LataaAani(string file)
		{
			BinaryReader r = new BinaryReader(new FileStream(file, FileMode.Open, FileAccess.Read));
			int format = 0, freq = 0, buf;
			byte[] data = null;

			// Reads chunks until the data chunk; format and freq are only set if a fmt chunk comes
			// before it.
			r.ReadBytes(12);	// RIFF, size, WAVE

			while (data == null)
			{
				string id = new string(r.ReadChars(4));
				int len = r.ReadInt32();

				if (id == "fmt ")
				{
					// Skips the audio format field.
					r.ReadInt16();
					int chans = r.ReadInt16();
					freq = r.ReadInt32();
					// Skips the 4-byte byte rate and the 2-byte block align.
					r.ReadBytes(6);
					int bits = r.ReadInt16();
					// Skips the rest of a longer fmt chunk: a length of 18 skips 2 bytes.
					r.ReadBytes(len-16);

					// AL_FORMAT_MONO8 and on: +1 for 16 bit, +2 for stereo
					format = 0x1100 + (bits == 16 ? 1 : 0) + (chans == 2 ? 2 : 0);
				}
				else if (id == "data")
					data = r.ReadBytes(len);
				else
					r.ReadBytes(len + (len & 1));
			}

			r.Close();

			alGenBuffers(1, out buf);
			alBufferData(buf, format, data, data.Length, freq);

			return(buf);
		}

		// creates a source that plays the given sound
		public int m_LuoAanilahde(string name, int sound)
		{
			int src;

			alGenSources(1, out src);
			alSourcei(src, AL_BUFFER, sound);

			return(src);
		}

		public void m_AsetaAanilahteenToisto(int source, bool loop)
		{
			// OpenAL takes 1 or 0 as its boolean.
			alSourcei(source, AL_LOOPING, loop ? 1 : 0);
		}

		public void m_SoitaAanilahde(int source)
		{
			alSourcePlay(source);
		}

		public void m_AsetaKuuntelijanPaikka(float x, float y, float z)
		{
			alListener3f(AL_POSITION, x, y, z);
		}

		public void m_AsetaAanilahteenPaikka(int source, float x, float y, float z)
		{
			// Because the distance model is off, this only changes the direction the sound comes
			// from.
			alSource3f(source, AL_POSITION, x, y, z);
		}
	}
}
