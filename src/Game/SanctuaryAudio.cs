using System;
using SakuraSanctuary.Core;
using UnityEngine;

namespace SakuraSanctuary.Game
{
    /// <summary>
    /// Procedural sound design: every source is synthesized at boot with plain
    /// maths. Ambience loops, bird calls, wind gusts and bell tones are all
    /// rendered here into AudioClips.
    /// </summary>
    public static class SanctuaryAudio
    {
        const int Rate = 44100;
        // Clips are created once; later calls to Make() return early.
        static bool _made;
        public static AudioClip Furin, Wind, Stream, Waterfall, Creak, Chimes, Bell;
        public static AudioClip BirdA, BirdB, Gust;
        public static AudioClip Suzu, Uguisu, Squeak, Crack, Rumble, RockFall, Drip;
        public static AudioClip SpringLoop, Sip, SporeRustle, SporePuff, TsuchiSqueak;
        static float _springLp, _springLp2, _sipLp, _puffLp;
        public static AudioClip KokeshiSong, Purr;
        static float _purrLp;
        public static AudioClip GhostHum, GhostAngry, GhostPoof;
        public static AudioClip[] Meows;

        public static void Make()
        {
            // Guarded so a second call does not rebuild and replace every AudioClip.
            if (_made) return;
            _made = true;
            // One fixed seed for all clips, so the noise textures come out identical on every
            // boot.
            Rng r = new Rng(0x5A6E7A11UL);

            // Loops are long clips that are windowed with a crossfade so the
            // seam is inaudible. Each layer blends slow swells with filtered
            // noise so they read as "wind in a tree" and not as static.
            Wind = Loop("sakura_wind", 46, (t, n) =>
            {
                float blow = Brown(n, 0.02f);
                return blow * (0.62f + 0.38f * Swell(t, 46f, 1.3f));
            }, r);

            Stream = Loop("sakura_stream", 26, (t, n) =>
            {
                float water = BandNoise(n, 0.35f);
                return water * (0.75f + 0.25f * Swell(t, 26f, 4.1f)) * (0.85f + 0.15f * Bubbles(t));
            }, r);

            Waterfall = Loop("sakura_waterfall", 22, (t, n) =>
            {
                float roar = Brown(n, 0.08f) * 0.6f + BandNoise(n, 0.6f) * 0.5f;
                return roar * (0.9f + 0.1f * Swell(t, 22f, 2.7f));
            }, r);

            Gust = OneShot("sakura_gust", 3.5f, (t, n) =>
            {
                return Brown(n, 0.05f) * Envelope(t, 3.5f, 0.9f, 1.6f) * 1.4f;
            }, r);

            Creak = OneShot("sakura_creak", 1.4f, (t, n) =>
            {
                return CreakWave(t) * Envelope(t, 1.4f, 0.05f, 0.6f);
            }, r);

            Chimes = OneShot("sakura_chimes", 4.5f, (t, n) => ChimeWave(t), r);
            Bell = OneShot("sakura_bell", 9f, (t, n) => BellWave(t), r);
            Suzu = OneShot("sakura_suzu", 2.6f, (t, n) => SuzuWave(t), r);
            Uguisu = OneShot("sakura_uguisu", 2.2f, (t, n) => UguisuWave(t), r);
            Furin = OneShot("sakura_furin", 3.2f, (t, n) => FurinWave(t), r);
            Squeak = OneShot("sakura_squeak", 0.5f, (t, n) => SqueakWave(t), r);

            BirdA = OneShot("sakura_bird_a", 1.2f, (t, n) => Chirp(t, 3200f, 4300f, 0.09f, 5), r);
            BirdB = OneShot("sakura_bird_b", 1.6f, (t, n) => Chirp(t, 2400f, 1800f, 0.22f, 3), r);

            // A creak that builds, then a dry transient, a tonal body and the
            // noise of the grit it sheds. Not a musical tone — a crack.
            Crack = OneShot("sakura_crack", 1.3f, (t, n) => CrackWave(t, n), r);

            // A tiny cat in the sanctuary. One voice per kitten, each at its own
            // pitch and length, phase-stepped per sample so it slides the way a
            // voice does.
            Meows = new AudioClip[3];
            float[] tinyPitch = { 1.00f, 1.18f, 0.86f };
            float[] tinyLen = { 0.85f, 0.62f, 1.05f };

            for (int i = 0; i < 3; i++)
            {
                float pitch = tinyPitch[i], len = tinyLen[i];
                // Phases are reset for each kitten before its clip renders. The meow voice
                // accumulates phase per sample, so leftover phase from the previous kitten would
                // start each harmonic mid-cycle.
                _meowPhase = new double[16];
                // The clip runs 0.16 s past len, which covers the 0.12 s take-off that precedes
                // the meow body.
                Meows[i] = OneShot("sakura_meow_" + i, len + 0.16f,
                    (t, n) => MeowWave(t, n, pitch, len), r);
            }
            // Prefer real cat recordings when the embedded assets are present:
            // if any of them load, they replace the synthesized voices entirely.
            var realCats = new System.Collections.Generic.List<AudioClip>();
            // Recordings are looked up under fixed names meow_0 to meow_2. Only the ones that load
            // are kept, so Meows may end up with one or two entries instead of three.
            for (int i = 0; i < 3; i++)
            {
                AudioClip c = Embedded.Sound("meow_" + i);
                if (c != null) realCats.Add(c);
            }
            if (realCats.Count > 0)
            {
                // Any recording found replaces all synthesized meows, never a mix. The synthesized
                // clips above are still built either way.
                Meows = realCats.ToArray();
            }

            GhostHum = OneShot("sakura_ghost_hum", 1.6f, (t, n) => GhostHumWave(t, n), r);
            GhostAngry = OneShot("sakura_ghost_angry", 0.7f, (t, n) => GhostAngryWave(t, n), r);
            GhostPoof = OneShot("sakura_ghost_poof", 0.6f, (t, n) => GhostPoofWave(t, n), r);

            KokeshiSong = OneShot("sakura_kokeshi_song", 2.6f, (t, n) => KokeshiWave(t), r);
            Purr = OneShot("sakura_purr", 2.4f, (t, n) => PurrWave(t, n), r);

            // Fairy grotto: a soft plink of water, a looping spring, and the
            // small sip that happens when you drink from it.
            Drip = OneShot("sakura_grotto_drip", 0.5f, (t, n) => DripWave(t), r);
            // This calls the five-argument Make directly with loop set, so the spring gets the
            // same seam crossfade as Loop() clips and also loses half a second (4 s becomes 3.5
            // s).
            SpringLoop = Make("sakura_grotto_spring", 4f, (t, n) => SpringWave(t, n), r, loop: true);
            Sip = OneShot("sakura_grotto_sip", 0.8f, (t, n) => SipWave(t, n), r);

            // Spores stir in the wind: a shuffling rustle as they drift inside
            // the sphere, and a brighter puff when a cluster is caught.
            SporeRustle = OneShot("sakura_spore_rustle", 2f, (t, n) => SporeRustleWave(t, n), r);
            SporePuff = OneShot("sakura_spore_puff", 1.4f, (t, n) => SporePuffWave(t, n), r);

            // Tsuchinoko: a short rising squeak.
            TsuchiSqueak = OneShot("sakura_tsuchinoko", 0.4f, (t, n) => TsuchiWave(t), r);

            // Cave: a low rolling rumble that stays underneath everything, and a
            // sharp clatter as a brick comes down behind you.
            Rumble = Loop("sakura_cave_rumble", 14f, (t, n) => RumbleWave(t, n), r);
            RockFall = OneShot("sakura_rock_fall", 1.8f, (t, n) => RockFallWave(t, n), r);
        }

        static float RumbleWave(float t, float n)
        {
            float body = Brown(n, 0.006f);
            // Two extra one-pole lowpasses at 0.01 on top of the brown noise. These reuse _lp1 and
            // _lp2, which Make zeroes per clip.
            _lp1 += (body - _lp1) * 0.01f;
            _lp2 += (_lp1 - _lp2) * 0.01f;
            return _lp2 * (0.7f + 0.3f * Swell(t, 14f, 3.3f));
        }

        static float RockFallWave(float t, float n)
        {
            // A heavy body hitting, then a few loose stones for a while after.
            // Only the body carries the low end — the scatter is small chips.
            _lp1 += (n - _lp1) * 0.05f;
            float body = _lp1 * Mathf.Exp(-t * 4.5f) * 2.2f;
            body += Mathf.Sin(2 * Mathf.PI * 48f * t) * Mathf.Exp(-t * 6f) * 0.8f;
            float s = 0;
            float[] stones = { 0.12f, 0.27f, 0.4f, 0.58f, 0.8f, 1.05f };
            for (int i = 0; i < stones.Length; i++)
            {
                float at = stones[i];
                float lt = t - at;
                if (lt < 0) continue;
                // Later stones are quieter: weight 1.2 - at, e.g. the stone at 0.12 s gets 1.08
                // and the one at 1.05 s gets 0.15.
                s += n * Mathf.Exp(-lt * 55f) * 0.35f * (1.2f - at);
            }
            return body + s;
        }

        static float DripWave(float t)
        {
            // A drop landing: a pitch that rises as it fills, and a faint splash.
            float f = 1700f + (1100f * Mathf.Min(1f, t / 0.05f));
            float tone = Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Exp(-t * 38f) * 0.32f;
            float splash = Mathf.Sin(2 * Mathf.PI * (620f + 180f * t) * t) * Mathf.Exp(-t * 14f) * Mathf.Min(1f, t / 0.01f) * 0.12f;
            return tone + splash;
        }

        static float SpringWave(float t, float n)
        {
            // Water in the stone basin, with a few small plinks over it.
            _springLp += (n - _springLp) * 0.05f;
            _springLp2 += (_springLp - _springLp2) * 0.08f;
            float shimmer = 0.65f + 0.35f * Mathf.Sin(2 * Mathf.PI * t / 2f);
            float warble = 0;
            // Fixed notes so it is a phrase, not a machine: spaced far enough
            // apart that the ear can tell them from the shimmer.
            float[][] notes = { new float[] { 0.4f, 540f }, new float[] { 1.3f, 700f }, new float[] { 2.1f, 610f }, new float[] { 3.2f, 820f } };
            float dur = 0.09f;
            for (int i = 0; i < notes.Length; i++)
            {
                float at = notes[i][0];
                float lt = t - at;
                // Each plink lasts 90 ms. Its pitch rises by 2400 Hz per second of note time, so
                // 540 Hz ends near 756 Hz.
                if (lt <= 0 || lt >= dur) continue;
                float f = notes[i][1] + 2400f * lt;
                warble += Mathf.Sin(2 * Mathf.PI * f * lt) * Mathf.Exp(-lt * 40f) * 0.1f;
            }
            return (_springLp2 * 1.8f * shimmer) + warble;
        }

        static float SipWave(float t, float n)
        {
            // Lapping: water brushing a stone, with two small bubbling sips.
            _sipLp += (n - _sipLp) * 0.2f;
            // Envelope length 0.25 s, shorter than the 0.8 s clip. Past 0.25 s the lapping is
            // silent and only the bubbles at 0.32 s and 0.56 s remain.
            float water = _sipLp * Envelope(t, 0.25f, 0.01f, 0.18f) * 0.5f;
            float bubbles = 0;
            float[] at = { 0.32f, 0.56f };
            float f0 = 210f;
            float len = 0.12f;
            for (int i = 0; i < at.Length; i++)
            {
                float lt = t - at[i];
                if (lt <= 0 || lt >= len) continue;
                float f = f0 - 300f * lt;
                bubbles += Mathf.Sin(2 * Mathf.PI * f * lt) * Mathf.Sin(Mathf.PI * lt / len) * 0.3f;
            }
            return water + bubbles;
        }

        static float SporeRustleWave(float t, float n)
        {
            // Dry things shifting: the noise floor, with a tremolo that speeds
            // up over the clip.
            float rate = 9f + (14f * t / 2f);
            float shimmer = 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * rate * t);
            float air = n * shimmer * shimmer * 0.22f * Mathf.Clamp01(t / 1.5f);
            return air * Envelope(t, 2f, 0.05f, 0.15f);
        }

        static float SporePuffWave(float t, float n)
        {
            // A soft, low-passed whoosh.
            _puffLp += (n - _puffLp) * 0.12f;
            return _puffLp * 1.4f * Envelope(t, 1.4f, 0.03f, 1f);
        }

        static float TsuchiWave(float t)
        {
            // A rising squeak plus a softer second harmonic: small creature noise,
            // nothing like the wind or the birds.
            float f = 1350f + (900f * Mathf.Min(1f, t / 0.12f)) + 120f * Mathf.Sin(2 * Mathf.PI * 28f * t);
            float v = Mathf.Sin(2 * Mathf.PI * f * t) * 0.26f + Mathf.Sin(4 * Mathf.PI * f * t) * 0.06f;
            return v * Envelope(t, 0.4f, 0.01f, 0.2f);
        }

        static float PurrWave(float t, float n)
        {
            // A low body purr: heavily low-passed noise with a slow breathing
            // swell and a ~24 Hz rattle, the whole fading in and out.
            _purrLp += (n - _purrLp) * 0.035f;
            // The breathing cycle is 1.25 s. Raising it to the power 1.5 keeps the troughs longer,
            // and mod stays between 0.35 and 1.
            float mod = 0.35f + 0.65f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * t / 1.25f - 1.2f), 1.5f);
            float rough = 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * 24f * t); // small body rattle
            float v = _purrLp * (0.45f + 0.55f * rough * rough) * mod * 2.2f;
            return v * Envelope(t, 2.4f, 0.35f, 0.7f);
        }

        static float KokeshiWave(float t)
        {
            // A little pan-flute figure, each note a breathy fundamental with two
            // gentle overtones and a fast exponential decay so the phrase keeps
            // rolling forward.
            float[] f = { 659.3f, 698.5f, 880f, 987.8f, 880f, 1046.5f, 1318.5f, 987.8f };
            float[] at = { 0f, 0.28f, 0.56f, 0.84f, 1.12f, 1.4f, 1.68f, 2.0f };
            float v = 0;
            for (int i = 0; i < f.Length; i++)
            {
                float lt = t - at[i];
                if (lt < 0) continue;
                // A 4 ms linear attack keeps each note onset from clicking.
                float env = Mathf.Exp(-lt * 3.2f) * Mathf.Min(1f, lt / 0.004f);
                v += env * (0.24f * Mathf.Sin(2 * Mathf.PI * f[i] * lt) + 0.07f * Mathf.Sin(4 * Mathf.PI * f[i] * lt) + 0.03f * Mathf.Sin(2 * Mathf.PI * f[i] * 3.015f * lt));
            }
            return v * Envelope(t, 2.6f, 0.002f, 0.3f);
        }

        static float GhostHumWave(float t, float n)
        {
            // A slow, cold ghost hum: a vibrato sine over a little noise, low and
            // moving.
            float fr = 420f - 90f * Mathf.Sin(Mathf.PI * t / 1.6f) + 9f * Mathf.Sin(2 * Mathf.PI * 5.5f * t);
            float env = Envelope(t, 1.6f, 0.25f, 0.6f);
            float ph = 2 * Mathf.PI * fr * t;
            return env * (Mathf.Sin(ph) * 0.22f + Mathf.Sin(2 * ph) * 0.06f + n * 0.03f);
        }

        static float GhostAngryWave(float t, float n)
        {
            // A brief snapping rasp into a descending spectre shriek.
            float v = 0;
            // The rasp is gated on and off at 28 Hz by the sign of a sine, then the shriek enters
            // at 0.22 s and overlaps the rasp's last 30 ms.
            if (t < 0.25f)
            {
                float s = 0.5f + 0.5f * Mathf.Sign(Mathf.Sin(28f * t * 2 * Mathf.PI));
                v += s * Mathf.Sin(2 * Mathf.PI * 190f * t) * 0.25f * Envelope(t, 0.25f, 0.02f, 0.05f);
            }
            float u = t - 0.22f;
            if (u > 0)
            {
                // The shriek falls from 260 Hz to 190 Hz across its 0.45 s.
                float fr = 260f - 70f * (u / 0.45f);
                v += Envelope(u, 0.45f, 0.03f, 0.25f) * (Mathf.Sin(2 * Mathf.PI * fr * u) * 0.32f + Mathf.Sin(4 * Mathf.PI * fr * u) * 0.1f + n * 0.05f);
            }
            return v;
        }

        static float GhostPoofWave(float t, float n)
        {
            // A soft exhale and a rising whine that fades — the spirit gone.
            float exhale = n * Envelope(t, 0.35f, 0.01f, 0.3f) * 0.35f;
            // The whine rises from 500 Hz to 1400 Hz in 0.3 s, then holds while it fades.
            float tone = 500f + 900f * Mathf.Min(1f, t / 0.3f);
            float whine = Mathf.Sin(2 * Mathf.PI * tone * t) * Envelope(t, 0.6f, 0.02f, 0.45f) * 0.18f;
            return exhale + whine;
        }

        static float MeowWave(float t, float n, float pitch, float len)
        {
            // The take-off: a short tonal yowl.
            float v = 0;
            if (t < 0.13f)
            {
                float k = t / 0.13f;
                float fy = 1350f + 650f * k;
                float fade = Mathf.Sin(Mathf.PI * k);
                v += fade * (Mathf.Sin(2 * Mathf.PI * fy * t) * 0.35f + Mathf.Sin(4 * Mathf.PI * fy * t) * 0.1f);
                v += n * fade * 0.12f;
            }
            // The body starts at 0.12 s, 0.01 s before the yowl ends at 0.13 s, so the two overlap
            // instead of leaving a gap.
            float s = t - 0.12f;
            if (s < 0) return v;
            float u = Mathf.Clamp01(s / len);

            // The meow proper: rapid vibrato around a rising-then-falling pitch.
            float basepitch = pitch * (u < 0.3f ? Mathf.Lerp(520f, 760f, u / 0.3f) : Mathf.Lerp(760f, 430f, (u - 0.3f) / 0.7f));
            basepitch *= 1f + 0.02f * Mathf.Sin(2 * Mathf.PI * 6.2f * s) * Mathf.Clamp01(u * 3f);

            // Vowel: a slow twist between formants. It is a cat's mouth opening
            // and closing, not a separate tone riding along.
            float f1 = u < 0.35f ? Mathf.Lerp(380f, 950f, u / 0.35f) : Mathf.Lerp(950f, 450f, (u - 0.35f) / 0.65f);
            float f2 = u < 0.35f ? Mathf.Lerp(2400f, 1450f, u / 0.35f) : Mathf.Lerp(1450f, 900f, (u - 0.35f) / 0.65f);
            f1 *= pitch; f2 *= pitch;

            // Fades in over 35 ms and out over the last 35% of len. At s >= len the envelope is 0,
            // so the tail of the clip is silent.
            float env = Mathf.Clamp01(s / 0.035f) * Mathf.Clamp01((len - s) / (len * 0.35f));
            // Harmonic stack shaped by the two formants — this is what makes it a
            // voice instead of a siren.
            float w = 0;
            for (int i = 1; i <= 14; i++)
            {
                // Phase advances by frequency / Rate each sample, not by f * t. This lets
                // basepitch glide without the phase jumps that f * t produces when f changes.
                // Harmonics 1-14 use slots 1-14 of the 16-entry array.
                _meowPhase[i] += 2 * Math.PI * basepitch * i / Rate;
                float fr = basepitch * i;
                // Each harmonic is weighted by two Gaussian formant bumps (widths 260 Hz and 420
                // Hz, the second at 0.55), plus a small 0.04 / i floor so upper harmonics never
                // vanish completely.
                double shape = Math.Exp(-Math.Pow((fr - f1) / 260.0, 2)) + 0.55 * Math.Exp(-Math.Pow((fr - f2) / 420.0, 2)) + 0.04 / i;
                w += (float)(shape * Math.Sin(_meowPhase[i]));
            }
            w += n * 0.05f;
            return v + w * env * 0.6f;
        }

        static double[] _meowPhase = new double[16];

        static float CrackWave(float t, float n)
        {
            // A creak that builds, then a fast noise transient, the tonal body of
            // a hard board flexing and a few grains pattering out.
            float v = 0;
            if (t < 0.38f)
                v += CreakWave(t * 1.6f) * 0.55f * (t / 0.38f);
            float s = t - 0.38f;
            if (s >= 0)
            {
                v += n * Mathf.Exp(-s * 38f) * 1.1f;
                v += Mathf.Sin(2 * Mathf.PI * 72f * s) * Mathf.Exp(-s * 11f) * 0.9f;
                float[] at = { 0.05f, 0.11f, 0.2f, 0.31f };
                for (int i = 0; i < at.Length; i++)
                {
                    float u = s - at[i];
                    // Grain weights fall with onset, 0.5 down to 0.24. All onsets stay below 0.55,
                    // so the weights stay positive.
                    if (u >= 0) v += n * Mathf.Exp(-u * 70f) * (0.55f - at[i]);
                }
            }
            return v;
        }

        // -- continuous fields ---------------------------------------------

        /// <summary>
        /// Smooth random variation over the loop: a sum of a few slow sine
        /// components with different periods and phases.
        /// </summary>
        static float Swell(float t, float length, float seed)
        {
            double s = 0, norm = 0;
            int[] harm = { 1, 2, 3, 5, 7, 11 };
            for (int i = 0; i < harm.Length; i++)
            {
                double amp = 1.0 / (1 + i * 0.6);
                // Only integer multiples of 1/length are summed, so the swell returns to its
                // starting value at t = length. The length passed in is the full clip length
                // before the 0.5 s trim.
                s += amp * Math.Sin(2 * Math.PI * harm[i] * t / length + seed * (i + 1) * 1.7);
                norm += amp;
            }
            // Dividing by the summed weights keeps the result within [-1, 1].
            return (float)(s / norm);
        }

        static float _brown, _lp1, _lp2, _hp;

        /// <summary>Brown noise: a random walk — low and airy, like distant blowing.</summary>
        static float Brown(float white, float k)
        {
            // Clamping keeps the walk inside [-1, 1], and the 0.999 leak pulls it back toward zero
            // so it cannot sit against a rail.
            _brown = Mathf.Clamp(_brown + white * k, -1f, 1f) * 0.999f;
            return _brown;
        }

        /// <summary>
        /// Band-pass via two one-pole filters: the hiss of water over stone.
        /// </summary>
        static float BandNoise(float white, float k)
        {
            _lp1 += (white - _lp1) * k;
            _lp2 += (_lp1 - _lp2) * k;
            return (_lp1 - _lp2) * 2.2f; // highpass on the lowpass = band
        }

        /// <summary>Amplitude modulation for the "bubbling" the stream makes.</summary>
        static float Bubbles(float t)
        {
            return 0.5f + (0.5f * Mathf.Sin(t * 13.1f) * Mathf.Sin(t * 3.7f + 0.4f));
        }

        static float Envelope(float t, float len, float attack, float release)
        {
            // The ramp divides by attack, so every caller passes a nonzero attack.
            if (t < attack) return t / attack;
            // Past the end, the clamp at 0 keeps the envelope from going negative.
            if (t > len - release) return Math.Max(0, (len - t) / release);
            return 1f;
        }

        // -- one-shot voices ------------------------------------------------

        static float CreakWave(float t)
        {
            // An irregular knock: a sawtooth phase with a period that drifts,
            // so the same creak never lands on the same beat twice.
            float rate = 38f + 22f * Mathf.Sin(5.3f * t) + 14f * Mathf.Sin(1.7f * t);
            // This gives a sawtooth distance to the nearest whole cycle in [0, 0.5]. The knock
            // peaks at each cycle boundary.
            float phase = (float)Math.Abs(Math.IEEERemainder(t * rate, 1.0));
            float knock = (float)Math.Exp(-phase * 18.0);
            return knock * (Mathf.Sin(t * 2 * Mathf.PI * 340f) * 0.6f
                          + Mathf.Sin(t * 2 * Mathf.PI * 610f) * 0.3f);
        }

        static readonly float[] ChimeFreqs = { 1318.5f, 1568f, 1760f, 2093f, 2349f };

        static float ChimeWave(float t)
        {
            // A pentatonic arpeggio: each chime starts later and rings on with
            // an exponential decay, plus a faster-dying inharmonic overtone.
            float v = 0;
            for (int i = 0; i < ChimeFreqs.Length; i++)
            {
                // Odd chimes are pushed 0.17 s later, giving onsets 0, 0.48, 0.62, 1.10, 1.24 s.
                float at = i * 0.31f + (i % 2) * 0.17f;
                if (t < at) continue;
                float lt = t - at;
                float env = (float)Math.Exp(-lt * 1.6);
                float f = ChimeFreqs[i];
                v += env * (Mathf.Sin(2 * Mathf.PI * f * lt) + 0.35f * Mathf.Sin(2 * Mathf.PI * f * 2.76f * lt) * (float)Math.Exp(-lt * 3.0));
            }
            return v * 0.22f;
        }

        static float SqueakWave(float t)
        {
            // A fast upward chirp that sags back down, with a waver.
            float len = 0.45f;
            if (t > len) return 0;
            // The sweep climbs at 9000 Hz/s to 1980 Hz at 0.12 s, then falls at 1600 Hz/s. The
            // pieces meet at 1980 Hz.
            float f = t < 0.12f ? 900f + 9000f * t : 1980f - 1600f * (t - 0.12f);
            return Mathf.Sin(Mathf.PI * Mathf.Min(1f, t / len)) * (t < 0.12f ? 1f : 0.7f)
                 * Mathf.Sin(2 * Mathf.PI * f * t + 0.6f * Mathf.Sin(2 * Mathf.PI * 35f * t)) * 0.45f;
        }

        static float FurinWave(float t)
        {
            // Metal wind bell (furin): three strikes of falling strength, each
            // ringing with inharmonic partials (ratios 1 : 1.76 : 2.62, not
            // a,2a,3a -- real bells are dissonant), long exponential decay.
            float v = 0;
            float[] strikes = { 0f, 0.38f, 0.83f };
            float[] vol = { 1.0f, 0.45f, 0.25f };
            float[] baseF = { 2940f, 5180f, 7710f }; // 1 : 1.76 : 2.62
            for (int s = 0; s < strikes.Length; s++)
            {
                if (t < strikes[s]) continue;
                float lt = t - strikes[s];
                // The 900/s ramp gives about a 1.1 ms attack, which removes the click at each
                // strike.
                float env = (float)Math.Exp(-lt * 1.6) * vol[s] * Mathf.Clamp01(lt * 900f);
                for (int h = 0; h < baseF.Length; h++)
                {
                    // Each later strike is detuned by 0.2%, so the strikes do not sum into one
                    // identical tone.
                    float f = baseF[h] * (1f + 0.002f * s);
                    v += env * Mathf.Sin(2 * Mathf.PI * f * lt) * (0.55f / (h + 1)) * (float)Math.Exp(-lt * h * 1.4);
                }
            }
            return v * 0.3f;
        }

        static float SuzuWave(float t)
        {
            // Suzu: a small brass bell, six rapid strikes in a row, each a bit
            // higher and quieter. Same inharmonic-partial bell synthesis as the
            // furin but brighter and faster -- it is a hand bell, not a tower.
            float v = 0;
            float[] baseF = { 2210f, 3130f, 4690f, 5870f, 7340f };
            for (int s = 0; s < 6; s++)
            {
                float at = s * 0.11f + (s % 2) * 0.04f;
                if (t < at) continue;
                float lt = t - at;
                float env = (float)Math.Exp(-lt * (2.2f + s * 0.3f)) * (1f - 0.12f * s);
                for (int h = 0; h < baseF.Length; h++)
                {
                    float f = baseF[h] * (1f + 0.01f * s);
                    v += env * Mathf.Sin(2 * Mathf.PI * f * lt) * (0.5f / (h + 1));
                }
            }
            return v * 0.35f;
        }

        static float UguisuWave(float t)
        {
            // A bush warbler call: a long upward sweep, then three short notes,
            // the last one falling.
            float v = 0;
            if (t < 0.85f)
            {
                float w = Mathf.Sin(Mathf.PI * t / 0.85f);
                // The chirp is computed from the integrated phase, so the instantaneous frequency
                // runs 1150 Hz to about 1533 Hz at 0.85 s.
                v += w * Mathf.Sin(2 * Mathf.PI * (1150f * t + 225f * t * t)) * 0.8f;
            }
            float[] at = { 1.0f, 1.28f, 1.5f };
            float[] len = { 0.2f, 0.16f, 0.45f };
            float[] f0 = { 2600f, 3300f, 2200f };
            for (int i = 0; i < 3; i++)
            {
                float lt = t - at[i];
                if (lt < 0 || lt > len[i]) continue;
                float w = Mathf.Sin(Mathf.PI * lt / len[i]);
                float sweep = i == 2 ? -900f * lt : 300f * lt;
                v += w * Mathf.Sin(2 * Mathf.PI * (f0[i] + sweep) * lt) * 0.7f;
            }
            return v * 0.5f;
        }

        static float BellWave(float t)
        {
            // A struck bell: inharmonic partials with different decays, so the
            // overtones die before the fundamental (the ear reads this as "bell").
            float[] partial = { 1f, 1.52f, 2.07f, 2.74f, 3.48f, 4.9f };
            float[] amp = { 1f, 0.6f, 0.45f, 0.3f, 0.2f, 0.12f };
            float fund = 92f;
            float v = 0;
            for (int i = 0; i < partial.Length; i++)
            {
                // Each higher partial decays 0.25/s faster, so the 92 Hz fundamental outlasts the
                // rest.
                float env = (float)Math.Exp(-t * (0.35f + 0.25f * i));
                float beat = 1f + 0.25f * Mathf.Sin(t * (0.9f + 0.4f * i)); // beating adds shimmer
                v += amp[i] * env * beat * Mathf.Sin(t * 2 * Mathf.PI * fund * partial[i]);
            }
            // A small metallic strike transient at the front.
            float strike = (float)Math.Exp(-t * 30f) * 0.5f;
            return (v + strike * Mathf.Sin(2 * Mathf.PI * 600f * t)) * 0.35f;
        }

        static float Chirp(float t, float f0, float f1, float noteLen, int notes)
        {
            // A short run of sweeps from f0 to f1, with a fast wavering that
            // reads as a voice.
            float v = 0;
            for (int i = 0; i < notes; i++)
            {
                // Notes start every 1.6 × noteLen, leaving a 0.6 × noteLen gap. For example, BirdA
                // at 0.09 s starts notes every 0.144 s.
                float at = i * noteLen * 1.6f;
                float lt = t - at;
                if (lt < 0 || lt > noteLen) continue;
                float u = lt / noteLen;
                float f = Mathf.Lerp(f0, f1, u) + 180f * Mathf.Sin(2 * Mathf.PI * 30f * lt);
                float win = Mathf.Sin(Mathf.PI * u);
                v += Mathf.Sin(2 * Mathf.PI * f * lt) * win;
            }
            return v * 0.25f;
        }

        /// <summary>A clip whose seam is crossfaded so it can loop.</summary>
        static AudioClip Loop(string name, float seconds, Func<float, float, float> f, Rng r)
        {
            return Make(name, seconds, f, r, true);
        }

        /// <summary>A clip played once.</summary>
        static AudioClip OneShot(string name, float seconds, Func<float, float, float> f, Rng r)
        {
            return Make(name, seconds, f, r, false);
        }

        /// <summary>
        /// Build a clip by evaluating <paramref name="f"/> at every sample and
        /// then normalizing — every voice peaks at the same level, so nothing
        /// has to fight the others.
        /// </summary>
        static AudioClip Make(string name, float seconds, Func<float, float, float> f, Rng r, bool loop)
        {
            int frames = (int)(seconds * Rate);
            float[] data = new float[frames];
            // Filter and random-walk state is shared across all voices, so it is zeroed before
            // each clip. Without this, one clip would start with the previous clip's filter
            // memory. The other per-voice states (_springLp, _sipLp, _puffLp, _purrLp, _meowPhase)
            // are not reset here.
            _brown = _lp1 = _lp2 = _hp = 0;
            // The floor keeps the later division finite when a voice renders pure silence. In that
            // case the gain is 0.8 / 0.0001 = 8000 applied to zeros.
            float peak = 0.0001f;
            for (int i = 0; i < frames; i++)
            {
                float t = i / (float)Rate;
                // Each sample gets fresh white noise in [-1, 1). Because every clip draws from the
                // one generator in order, changing any clip's length or order changes the noise of
                // every clip after it.
                float sample = f(t, (r.Value() * 2f) - 1f);
                data[i] = sample;
                peak = Math.Max(peak, Math.Abs(sample));
            }
            // Normalize so the loudest sample lands at 0.8. A voice peaking at 2.0 is scaled by
            // 0.4. Absolute amplitudes inside the wave functions therefore only set balance within
            // one clip, not loudness between clips.
            float amp = 0.8f / peak;
            for (int i = 0; i < frames; i++) data[i] *= amp;

            // A loop that does not wrap cleanly clicks once per pass, which in a
            // wind loop sounds like a stuck valve. Crossfade the seam in a window.
            if (loop)
            {
                int win = Rate / 2;
                for (int k = 0; k < win; k++)
                {
                    float m = k / (float)win;
                    // Crossfade over half a second: the first 22050 samples blend from the clip's
                    // last 22050 (weight 1-m) into its own start (weight m). The tail is then cut
                    // off, so sample 0 continues straight from where the dropped tail began.
                    data[k] = (data[k] * m) + (data[frames - win + k] * (1f - m));
                }
                // Dropping the tail is what makes the seam wrap. The clip ends 0.5 s short of the
                // requested length, e.g. the 46 s wind loop plays 45.5 s. Any loop must be longer
                // than 0.5 s, or frames - win goes negative.
                Array.Resize(ref data, frames - win);
                frames -= win;
            }

            AudioClip clip = AudioClip.Create(name, frames, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
