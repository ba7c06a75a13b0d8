using System;
using System.IO;
using System.Media;
using System.Threading.Tasks;

namespace BravoLia.UI.Services
{
    /// <summary>
    /// AudioNotificationService — diffusion de sons natifs WAV pour alertes POS (ex: Commande Prête)
    /// </summary>
    public class AudioNotificationService
    {
        public bool IsEnabled { get; set; } = true;
        public int VolumePercent { get; set; } = 80;

        private byte[]? _cachedChimeWav;
        private readonly object _lock = new object();

        public AudioNotificationService()
        {
            try
            {
                // The cached chime is built once here at volume 80, but playback below always
                // regenerates at the requested volume; a failure here is swallowed and leaves the
                // cache null.
                _cachedChimeWav = GenerateChimeWavBytes(80);
            }
            catch { }
        }

        /// <summary>
        /// Joue un double carillon ascendant joyeux (style Fast Foods)
        /// de manière asynchrone non-bloquante pour fluidifier l'IHM.
        /// </summary>
        public void PlayOrderReadyChime(int volume = -1)
        {
            if (!IsEnabled) return;
            // An explicit volume of 0 or more overrides VolumePercent and is clamped to 0..100; a
            // negative argument means use VolumePercent, which itself is not clamped.
            int targetVolume = volume >= 0 ? Math.Clamp(volume, 0, 100) : VolumePercent;
            if (targetVolume == 0) return;

            // Runs off the calling thread because PlaySync blocks for the whole clip; the streams
            // must stay alive until playback ends, which the using blocks ensure.
            Task.Run(() =>
            {
                try
                {
                    byte[] wavBytes;
                    // Only the chime generation is serialized; the beep path generates without
                    // taking the lock.
                    lock (_lock)
                    {
                        wavBytes = GenerateChimeWavBytes(targetVolume);
                    }

                    using (var memStream = new MemoryStream(wavBytes))
                    using (var player = new SoundPlayer(memStream))
                    {
                        player.PlaySync();
                    }
                }
                catch
                {
                    // Son de repli système à bip Asterisk robuste si le playback wav échoue
                    try
                    {
                        // Fallback if generation or playback throws; any exception from the
                        // fallback is also swallowed so the background task never faults.
                        SystemSounds.Asterisk.Play();
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Joue un bip court et discret pour notifier l'arrivée d'un nouveau ticket dans le KDS.
        /// </summary>
        public void PlayNewOrderBeep(int volume = -1)
        {
            if (!IsEnabled) return;
            int targetVolume = volume >= 0 ? Math.Clamp(volume, 0, 100) : VolumePercent;
            if (targetVolume == 0) return;

            Task.Run(() =>
            {
                try
                {
                    byte[] wavBytes = GenerateSingleToneWav(660, 120, targetVolume); // Mi5 / 660Hz, 120ms
                    using (var memStream = new MemoryStream(wavBytes))
                    using (var player = new SoundPlayer(memStream))
                    {
                        player.PlaySync();
                    }
                }
                catch
                {
                    try { SystemSounds.Beep.Play(); } catch { }
                }
            });
        }

        /// <summary>
        /// Builds a 660 ms mono clip: 180 ms first note, 30 ms of silence, then 450 ms second note.
        /// At 44100 Hz that is 29106 samples; the gap stays zero because the array starts zeroed.
        /// </summary>
        private byte[] GenerateChimeWavBytes(int volumePercent)
        {
            int sampleRate = 44100;
            int noteDuration1 = 180; // ms
            int noteGap = 30;       // ms
            int noteDuration2 = 450; // ms
            int totalDurationMs = noteDuration1 + noteGap + noteDuration2;
            int totalSamples = sampleRate * totalDurationMs / 1000;

            short[] samples = new short[totalSamples];
            // Peak sample is 75% of full scale times the volume. At 80% that is 32767 × 0.8 × 0.75
            // ≈ 19660, so the cast to short never overflows for volumes 0 to 100.
            double maxAmplitude = 32767 * (volumePercent / 100.0) * 0.75; // Volume de base ~75% du max

            // Note 1 : Ré5 (587.33 Hz) - Attaque percutante
            int note1Samples = sampleRate * noteDuration1 / 1000;
            double f1 = 587.33; // Hz (Ré5)
            for (int i = 0; i < note1Samples; i++)
            {
                double t = (double)i / sampleRate;
                // Enveloppe de déclin rapide pour effet de carillon de cloche
                double decay = 1.0 - ((double)i / note1Samples) * 0.35;
                samples[i] = (short)(maxAmplitude * decay * Math.Sin(2 * Math.PI * f1 * t));
            }

            // Note 2 : La5 (880.00 Hz) - Reprise plus longue et douce
            int note2Start = note1Samples + (sampleRate * noteGap / 1000);
            int note2Samples = sampleRate * noteDuration2 / 1000;
            double f2 = 880.00; // Hz (La5)
            for (int i = 0; i < note2Samples; i++)
            {
                // Guard against writing past the buffer if the integer millisecond-to-sample
                // rounding of the three parts ever exceeds the total.
                if (note2Start + i >= totalSamples) break;
                double t = (double)i / sampleRate;
                // Enveloppe exponentielle de déclin plus lent
                double decay = Math.Exp(-((double)i / note2Samples) * 3.5);
                samples[note2Start + i] = (short)(maxAmplitude * decay * Math.Sin(2 * Math.PI * f2 * t));
            }

            return BuildWavFile(samples, sampleRate);
        }

        private byte[] GenerateSingleToneWav(double frequency, int durationMs, int volumePercent)
        {
            int sampleRate = 44100;
            // 120 ms at 44100 Hz gives 5292 samples; a duration of 0 yields an empty clip with
            // only a header.
            int totalSamples = sampleRate * durationMs / 1000;
            short[] samples = new short[totalSamples];
            double maxAmplitude = 32767 * (volumePercent / 100.0) * 0.7;

            for (int i = 0; i < totalSamples; i++)
            {
                double t = (double)i / sampleRate;
                // Linear fade from 1.0 to 0.8 over the tone.
                double decay = 1.0 - ((double)i / totalSamples) * 0.2; // Légère atténuation linéaire
                samples[i] = (short)(maxAmplitude * decay * Math.Sin(2 * Math.PI * frequency * t));
            }

            return BuildWavFile(samples, sampleRate);
        }

        private byte[] BuildWavFile(short[] samples, int sampleRate)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                int byteRate = sampleRate * 2; // 16-bit mono (2 octets par échantillon)
                int dataSize = samples.Length * 2;
                // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus the
                // data, so the whole file is 44 + dataSize bytes.
                int fileSize = 36 + dataSize;

                // Header RIFF WAV
                writer.Write(new char[] { 'R', 'I', 'F', 'F' });
                // BinaryWriter writes ints and shorts little-endian, which is the byte order the
                // WAV format requires.
                writer.Write(fileSize);
                writer.Write(new char[] { 'W', 'A', 'V', 'E' });
                writer.Write(new char[] { 'f', 'm', 't', ' ' });
                writer.Write(16); // Sub-chunk size (PCM uncompressed: 16)
                writer.Write((short)1); // Audio format (1 = PCM)
                writer.Write((short)1); // Channels (1 = Mono)
                writer.Write(sampleRate); // Sample rate
                writer.Write(byteRate); // Byte rate
                writer.Write((short)(1 * 2)); // Block align
                writer.Write((short)16); // Bits per sample
                writer.Write(new char[] { 'd', 'a', 't', 'a' });
                writer.Write(dataSize);

                // Écriture des échantillons PCM
                foreach (var s in samples)
                {
                    writer.Write(s);
                }

                // The bytes are copied out before the using blocks dispose the stream.
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
