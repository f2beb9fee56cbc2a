using System;
using System.IO;
using System.Media;
using System.Runtime.InteropServices;

namespace TorlaVo
{
    /// <summary>
    /// Loops the embedded soundtrack. Failures come back as a message instead of an exception, so
    /// missing audio only disables the player controls.
    /// </summary>
    public sealed class BackgroundMusicPlayer : IDisposable
    {
        /// <summary>
        /// Device 0 sets this process's wave output; the low word is the left channel and the
        /// high word the right.
        /// </summary>
        [DllImport("winmm.dll")] static extern uint waveOutSetVolume(IntPtr device, uint volume);
        SoundPlayer player;
        int volume = 15;

        public bool Start(out string error)
        {
            try
            {
                if (player == null)
                {
                    Stream stream = typeof(BackgroundMusicPlayer).Assembly.GetManifestResourceStream("TorlaVo.Soundtrack.wav");
                    if (stream == null) { error = "The soundtrack is not included in this build."; return false; }
                    player = new SoundPlayer(stream);
                    player.Load();
                }
                // The volume is set first so playback never starts louder than the slider shows.
                if (!SetVolume(volume, out error)) return false;
                player.PlayLooping();
                return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        public void Stop()
        {
            if (player != null) player.Stop();
        }

        public bool SetVolume(int percent, out string error)
        {
            volume = percent;
            uint level = (uint)(percent * 0xFFFF / 100);
            try
            {
                uint code = waveOutSetVolume(IntPtr.Zero, level | level << 16);
                error = code == 0 ? null : "Windows audio error " + code + ".";
                return code == 0;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }

        public void Dispose()
        {
            if (player == null) return;
            player.Stop();
            player.Stream.Dispose();
            player.Dispose();
            player = null;
        }
    }
}
