/*
 * Loads a fixed set of embedded WAV clips into mono float arrays, then mixes them on a background
 * thread and streams the result to the Windows waveOut API. Play runs on the game side: it works
 * out per-ear gains from the camera, enforces a per-clip voice cap and appends a Voice under the
 * shared gate lock. Mix runs on the WaveOut thread once per 20 ms buffer. It sums all voices
 * scaled by the master volume, drops the finished ones and soft-clips the sum. Init must run
 * before Play. If no clip loads or the device fails to open, output stays null and Play falls back
 * to the game's own sound events.
 */
using RoR2;
using System;
using System.IO;
using UnityEngine;
using System.Runtime.InteropServices;
using System.Threading;

// 효과음 WAV 로더·믹서, waveOut으로 OS 혼합기를 거쳐 재생합니다
// 타격용도 클립별 동시 제한, 사용자 효과음 볼륨 적용
namespace SolemnLamentMod
{
    internal static class Sfx
    {
        public const string ShotWhite = "sfx_shot_white", ShotBlack = "sfx_shot_black", FinaleStart = "sfx_finale_start", FinaleShot1 = "sfx_finale_shot1", FinaleShot2 = "sfx_finale_shot2", Explode = "sfx_explode";
        /// <summary>
        /// Output sample rate. Clips are played one sample per output frame at this rate, and the
        /// sample rate stored in each WAV file is read past and not used.
        /// </summary>
        const int Rate = 48000;
        /// <summary>
        /// Maps a clip id to mono samples in the range -1 to 1. Only Init writes it; after that it
        /// is only read.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, float[]> clips = new System.Collections.Generic.Dictionary<string, float[]>();
        /// <summary>
        /// Serves both as the list of clips Init tries to load and as the per-id voice cap. An id
        /// missing here gets a cap of 4 in Play.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, int> maxVoices = new System.Collections.Generic.Dictionary<string, int>
        { { ShotWhite, 4 }, { ShotBlack, 4 }, { FinaleShot1, 4 }, { FinaleShot2, 4 }, { FinaleStart, 1 }, { Explode, 4 } };
        /// <summary>
        /// Voices now playing, shared by Play on the game thread and Mix on the audio thread. Every
        /// access goes through gate.
        /// </summary>
        static readonly System.Collections.Generic.List<Voice> voices = new System.Collections.Generic.List<Voice>();
        static readonly object gate = new object();
        /// <summary>
        /// Product of the master and sfx volume settings. UpdateVolume refreshes it and Mix reads
        /// it once per buffer; it is volatile because the two run on different threads.
        /// </summary>
        static volatile float master = 1f;

        /// <summary>
        /// One playing instance. pos counts the mono samples already mixed, and l and r are the
        /// per-ear gains fixed at Play time.
        /// </summary>
        class Voice { public string id; public float[] data; public int pos; public float l, r; }

        public static void Init()
        {
            foreach (var k in maxVoices.Keys)
            {
                var d = LoadWav(k); if (d != null) clips[k] = d;
            }
            // With no clips there is nothing to play, so no device is opened and Has stays false.
            if (clips.Count == 0) return;
            try
            {
                output = new WaveOut(Rate, Mix);
                // Closes the device on quit, which stops the audio thread and frees its unmanaged
                // buffers.
                Application.quitting += () => { output?.Dispose(); output = null; };
                SolemnLamentPlugin.Log.LogInfo($"Sfx: {clips.Count} clips, waveOut started");
            }
            catch (Exception e) { SolemnLamentPlugin.Log.LogWarning("Sfx output failed, using game sounds: " + e.Message); output = null; }
        }

        static WaveOut output;
        public static bool Has(string id) => output != null && clips.ContainsKey(id);

        // 카메라 기준 15m부터 거리 감쇠, 좌우 패닝
        static float nextVolRead;
        public static void Play(string id, Vector3 pos, GameObject fallbackObj = null, string fallback = null, float gain = 0.55f)
        {
            // When the clip or the device is missing, the game sound is played on fallbackObj
            // instead. This happens only when both a fallback name and a live object were given.
            if (!Has(id)) { if (fallback != null && fallbackObj) Util.PlaySound(fallback, fallbackObj); return; }
            UpdateVolume();
            float gl = gain, gr = gain;
            var cam = Effects.Cam();
            if (cam)
            {
                Vector3 off = pos - cam.transform.position;
                float dist = off.magnitude;
                // Example: at 57.5 m, (57.5-15)/85 = 0.5, so fall = 0.25. Up to 15 m fall is 1,
                // and from about 91.5 m it drops below 0.01, so the sound is skipped.
                float fall = Mathf.Clamp01(1f - (dist - 15f) / 85f); fall *= fall;  // 15m 이후 원거리 감쇠
                if (fall <= 0.01f) return;
                // 좌우 위치 -0.6~0.6 → 등전력 패닝
                float side = dist > 0.5f ? Mathf.Clamp(Vector3.Dot(cam.transform.right, off / dist), -1f, 1f) * 0.6f : 0f;
                // Equal-power pan: gl²+gr² stays at 2·(gain·fall)². Side 0 gives about 1.0 per
                // ear; side 0.6 gives about 0.63 left and 1.26 right.
                gl = gain * fall * Mathf.Sqrt(0.5f * (1f - side)) * 1.414f;
                gr = gain * fall * Mathf.Sqrt(0.5f * (1f + side)) * 1.414f;
            }
            lock (gate)
            {
                // When the clip already has cap voices, the one with the largest pos (the one
                // furthest into its clip) is dropped to make room. For example, a fifth ShotWhite
                // replaces the longest-playing of the four.
                int cap = maxVoices.TryGetValue(id, out var m) ? m : 4;
                int n = 0, oldest = -1;
                for (int i = 0; i < voices.Count; i++)
                    if (voices[i].id == id) { n++; if (oldest < 0 || voices[i].pos > voices[oldest].pos) oldest = i; }
                if (n >= cap && oldest >= 0) voices.RemoveAt(oldest);   // 가장 오래 재생된 것을 대체
                // Gains are frozen here, so a moving source keeps its starting pan and fade.
                voices.Add(new Voice { id = id, data = clips[id], pos = 0, l = gl, r = gr });
            }
        }

        // 마스터/효과음 볼륨을 1초마다 반영— 사용자가 설정 메뉴에서 조작합니다
        static void UpdateVolume()
        {
            // Limits the console lookups to once per second of unscaled time, so a pause or a
            // changed time scale doesn't stop the refresh.
            if (Time.unscaledTime < nextVolRead) return;
            nextVolRead = Time.unscaledTime + 1f;
            master = Read("volume_master") * Read("volume_sfx");
        }
        static float Read(string name)
        {
            try
            {
                // A missing console, a missing convar, an unparsable value or an exception all
                // give 1 (full volume). A value of 50 gives 0.5, and results are clamped to 0..1.
                var c = RoR2.Console.instance ? RoR2.Console.instance.FindConVar(name) : null;
                if (c != null && float.TryParse(c.GetString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v)) return Mathf.Clamp01(v / 100f);
            }
            catch { }
            return 1f;
        }

        // WaveOut 스레드에서 호출 → 믹싱 + 부드러운 클리핑
        static void Mix(float[] buf, int frames)
        {
            // buf is interleaved stereo, so frames*2 floats are cleared before the voices are
            // added into it.
            Array.Clear(buf, 0, frames * 2);
            float m = master;
            lock (gate)
            {
                // Iterates backwards so that removing a finished voice doesn't skip the next one.
                for (int i = voices.Count - 1; i >= 0; i--)
                {
                    var v = voices[i];
                    // A voice near its end adds only its remaining samples, and the rest of the
                    // buffer stays silent for it.
                    int n = Math.Min(frames, v.data.Length - v.pos);
                    float l = v.l * m, r = v.r * m;
                    for (int k = 0; k < n; k++) { float s = v.data[v.pos + k]; buf[2 * k] += s * l; buf[2 * k + 1] += s * r; }
                    v.pos += n;
                    if (v.pos >= v.data.Length) voices.RemoveAt(i);
                }
            }
            // Soft clip s/(1+0.35|s|): 0.5 becomes about 0.43 and 1.0 becomes about 0.74. The
            // curve approaches ±2.86, and the WaveOut loop clamps the final 16-bit value.
            for (int i = 0; i < frames * 2; i++) { float s = buf[i]; buf[i] = s / (1f + Math.Abs(s) * 0.35f); }
        }

        // 모노/스테레오 → 모노 float, 재생 시 출력 스테레오로 확장
        static float[] LoadWav(string name)
        {
            // A missing resource returns null, and that clip is left out of clips.
            using var s = typeof(Sfx).Assembly.GetManifestResourceStream("SolemnLament." + name + ".wav");
            if (s == null) return null;
            var br = new BinaryReader(s);
            // Skips the 12-byte RIFF header and then walks the chunk list.
            br.ReadBytes(12);
            int ch = 1, bits = 16; byte[] raw = null;
            while (s.Position < s.Length - 8)
            {
                var id = new string(br.ReadChars(4)); int size = br.ReadInt32();
                // From fmt, only the channel count and bit depth are kept, and any extension bytes
                // past 16 are skipped.
                if (id == "fmt ") { br.ReadInt16(); ch = br.ReadInt16(); br.ReadInt32(); br.ReadInt32(); br.ReadInt16(); bits = br.ReadInt16(); if (size > 16) br.ReadBytes(size - 16); }
                else if (id == "data") { raw = br.ReadBytes(size); break; }
                else br.ReadBytes(size + (size & 1));
            }
            // Only 16-bit data is accepted; a missing data chunk or any other bit depth gives
            // null.
            if (raw == null || bits != 16) return null;
            // Frames = bytes/2/channels. For example, 4000 bytes of stereo gives 1000 frames, and
            // each frame becomes the average of its channels scaled by 1/32768.
            int n = raw.Length / 2 / ch;
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                float sum = 0;
                for (int c = 0; c < ch; c++) sum += BitConverter.ToInt16(raw, (i * ch + c) * 2);
                o[i] = sum / ch / 32768f;
            }
            return o;
        }
    }

    // winmm waveOut 출력 (스테레오 16비트)
    internal sealed class WaveOut : IDisposable
    {
        /// <summary>
        /// The device is opened with no callback, so Loop polls each header's done flag instead of
        /// waiting for driver notifications.
        /// </summary>
        [DllImport("winmm.dll")] static extern int waveOutOpen(out IntPtr h, int dev, ref WaveFormatEx fmt, IntPtr cb, IntPtr inst, int flags);
        [DllImport("winmm.dll")] static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")] static extern int waveOutReset(IntPtr h);
        [DllImport("winmm.dll")] static extern int waveOutClose(IntPtr h);
        [StructLayout(LayoutKind.Sequential)] struct WaveFormatEx { public short tag, channels; public int rate, bytesPerSec; public short blockAlign, bits, cbSize; }
        [StructLayout(LayoutKind.Sequential)] struct WaveHdr { public IntPtr data; public int length, recorded; public IntPtr user; public int flags, loops; public IntPtr next, reserved; }

        static readonly int HdrSize = Marshal.SizeOf(typeof(WaveHdr));
        /// <summary>
        /// Byte offset of the flags field. The done bit is read and written there directly, in
        /// unmanaged memory that the driver also updates.
        /// </summary>
        static readonly int FlagsOffset = (int)Marshal.OffsetOf(typeof(WaveHdr), "flags");
        /// <summary>
        /// Each buffer holds 960 frames × 4 bytes (two 16-bit channels) = 3840 bytes.
        /// </summary>
        const int Buffers = 4, Frames = 960;   // 48000Hz, 20ms× 4

        readonly IntPtr h;
        readonly Action<float[], int> fill;
        readonly IntPtr[] hdrs = new IntPtr[Buffers], datas = new IntPtr[Buffers];
        readonly Thread thread;
        volatile bool running = true;

        public WaveOut(int rate, Action<float[], int> fill)
        {
            this.fill = fill;
            // blockAlign 4 and bytesPerSec rate*4 follow from 2 channels of 2 bytes each.
            var fmt = new WaveFormatEx { tag = 1, channels = 2, rate = rate, bits = 16, blockAlign = 4, bytesPerSec = rate * 4, cbSize = 0 };
            int r = waveOutOpen(out h, -1 /*WAVE_MAPPER*/, ref fmt, IntPtr.Zero, IntPtr.Zero, 0 /*CALLBACK_NULL*/);
            // A failed open throws, and Sfx.Init catches it to fall back to game sounds.
            if (r != 0) throw new Exception("waveOutOpen error " + r);
            for (int i = 0; i < Buffers; i++)
            {
                datas[i] = Marshal.AllocHGlobal(Frames * 4);
                hdrs[i] = Marshal.AllocHGlobal(HdrSize);
                Marshal.StructureToPtr(new WaveHdr { data = datas[i], length = Frames * 4 }, hdrs[i], false);
                waveOutPrepareHeader(h, hdrs[i], HdrSize);
                // WHDR_DONE — 최초 순회에서 즉시 채워지도록
                Marshal.WriteInt32(hdrs[i], FlagsOffset, Marshal.ReadInt32(hdrs[i], FlagsOffset) | 1);
            }
            thread = new Thread(Loop) { IsBackground = true, Name = "SolemnLamentSfx", Priority = System.Threading.ThreadPriority.AboveNormal };
            thread.Start();
        }

        /// <summary>
        /// Any buffer whose done bit is set is refilled through fill, converted to 16-bit and
        /// queued again. The bit is cleared before waveOutWrite so the buffer isn't refilled until
        /// the driver has finished with it.
        /// </summary>
        void Loop()
        {
            var fbuf = new float[Frames * 2]; var sbuf = new short[Frames * 2];
            while (running)
            {
                bool any = false;
                for (int i = 0; i < Buffers && running; i++)
                    if ((Marshal.ReadInt32(hdrs[i], FlagsOffset) & 1) != 0)
                    {
                        // An exception from fill gives a silent buffer rather than ending the
                        // thread.
                        try { fill(fbuf, Frames); } catch { Array.Clear(fbuf, 0, fbuf.Length); }
                        for (int k = 0; k < sbuf.Length; k++) sbuf[k] = (short)Mathf.Clamp(fbuf[k] * 32767f, short.MinValue, short.MaxValue);
                        Marshal.Copy(sbuf, 0, datas[i], sbuf.Length);
                        Marshal.WriteInt32(hdrs[i], FlagsOffset, Marshal.ReadInt32(hdrs[i], FlagsOffset) & ~1);
                        waveOutWrite(h, hdrs[i], HdrSize);
                        any = true;
                    }
                // Sleeps briefly only when every buffer is still queued, so a freed buffer is
                // refilled within a few milliseconds.
                if (!any) Thread.Sleep(3);
            }
        }

        /// <summary>
        /// Runs once, because running blocks repeat calls. The thread is stopped first so it won't
        /// write a header that is about to be freed. waveOutReset returns the queued buffers so
        /// they can be unprepared before the memory is freed and the device closed.
        /// </summary>
        public void Dispose()
        {
            if (!running) return;
            running = false;
            try { thread.Join(200); } catch { }
            waveOutReset(h);
            for (int i = 0; i < Buffers; i++) { waveOutUnprepareHeader(h, hdrs[i], HdrSize); Marshal.FreeHGlobal(hdrs[i]); Marshal.FreeHGlobal(datas[i]); }
            waveOutClose(h);
        }
    }
}
