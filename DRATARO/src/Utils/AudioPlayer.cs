/*
 * Plays the voice prompts that UdpServer.play starts: AudioPlayer the prompt of the request and,
 * five seconds later, AudioPlayer2 the prompt of the item played, each on a player of its own so
 * that the second does not cut the first off. A path is relative to the program folder.
 */
using System;
using System.IO;
using System.Windows.Media;

namespace DRATARO.Utils
{
    public static class AudioPlayer
    {
        private static MediaPlayer player;

        public static void play(string path)
        {
            player = Play(player, path);
        }

        // Stops what the channel played before; a missing file plays nothing.
        internal static MediaPlayer Play(MediaPlayer previous, string path)
        {
            previous?.Close();
            string file = Path.GetFullPath(path);
            if (!File.Exists(file)) return null;
            var next = new MediaPlayer();
            next.Open(new Uri(file));
            next.Play();
            return next;
        }
    }

    public static class AudioPlayer2
    {
        private static MediaPlayer player;

        public static void play(string path)
        {
            player = AudioPlayer.Play(player, path);
        }
    }
}
