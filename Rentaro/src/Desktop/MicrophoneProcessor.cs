/*
 * Turns each 20 ms mono frame of 960 samples (48 kHz) into a frame ready to send. Each frame gets
 * gain, a peak and dBFS level measurement, muting or push-to-talk gating, optional noise
 * suppression, and voice-activation gating with a tail. Suppression uses rnnoise in standard mode,
 * or a native deep filter loaded on a background task in enhanced mode; a failed enhanced filter
 * falls back to rnnoise on the next frame. Process re-applies the options on every call, so
 * changes take effect at the next frame, and PrepareAsync can start the enhanced load early. All
 * mutable state is guarded by one lock, and PushToTalk polls the key state that Process receives
 * as pushHeld.
 */
using System.Runtime.InteropServices;

namespace Rentaro.Desktop;

public sealed record MicrophoneOptions(float Gain, VoiceInputMode Mode, float ThresholdDb, bool NoiseSuppression, string NoiseSuppressionMode = "standard")
{
    /// <summary>
    /// Sanitises stored settings. A non-finite gain becomes 1 and is clamped to 0–2. An undefined
    /// mode becomes the default. A non-finite threshold becomes -42 dB and is clamped to -60…-10.
    /// Any suppression mode other than "deepfilter" becomes "standard".
    /// </summary>
    public static MicrophoneOptions From(Settings s) => new(
        Math.Clamp(float.IsFinite(s.MicrophoneGain) ? s.MicrophoneGain : 1f, 0f, 2f),
        System.Enum.IsDefined(s.VoiceMode) ? s.VoiceMode : default,
        Math.Clamp(float.IsFinite(s.ActivationThresholdDb) ? s.ActivationThresholdDb : -42f, -60f, -10f),
        s.NoiseSuppression,
        s.NoiseSuppressionMode == "deepfilter" ? "deepfilter" : "standard");
}

public enum NoiseFilterStatus { Off, Standard, PreparingEnhanced, Enhanced, EnhancedUnavailable }

public sealed class MicrophoneProcessor : IDisposable
{
    /// <summary>
    /// Guards the native handles, the flags and the scratch buffers. Process, the background load
    /// and Dispose all take it.
    /// </summary>
    private readonly object gate = new();
    private readonly float[] block = new float[480];
    private readonly float[] enhancedOutput = new float[480];
    private IntPtr noise;
    private DeepFilterNative? enhanced;
    private Task? preparation;
    /// <summary>
    /// enhancedFailed stays set until a selection without enhanced mode clears it, so a failed
    /// filter is not reloaded on every frame.
    /// </summary>
    private bool wantsEnhanced, enhancedFailed, disposed;
    private volatile NoiseFilterStatus noiseStatus;
    /// <summary>
    /// Counts the frames still to transmit after the level drops below the threshold in activation
    /// mode.
    /// </summary>
    private int hangover;
    public float Peak { get; private set; }
    public float LevelDb { get; private set; } = -96f;
    public bool Transmitting { get; private set; }
    public bool NoiseAllocated { get { lock (gate) return noise != IntPtr.Zero || enhanced is not null; } }
    public NoiseFilterStatus NoiseStatus => noiseStatus;
    public int AddedLatencySamples { get { lock (gate) return enhanced?.LatencySamples ?? 0; } }
    public event Action<Exception>? EnhancedUnavailable;

    /// <summary>
    /// Gives the caller the pending load to await. A load failure does not fault this task; it is
    /// reported through EnhancedUnavailable instead.
    /// </summary>
    public Task PrepareAsync(MicrophoneOptions options)
    {
        lock (gate)
        {
            if (disposed) return Task.CompletedTask;
            Select(options);
            return preparation ?? Task.CompletedTask;
        }
    }

    /// <summary>
    /// Runs with the gate held. Leaving enhanced mode while suppression stays on keeps any rnnoise
    /// state, and Process creates one lazily if needed.
    /// </summary>
    private void Select(MicrophoneOptions options)
    {
        wantsEnhanced = options.NoiseSuppression && options.NoiseSuppressionMode == "deepfilter";
        if (!wantsEnhanced)
        {
            enhanced?.Dispose();
            enhanced = null;
            enhancedFailed = false;
            if (!options.NoiseSuppression) ReleaseStandard();
            noiseStatus = options.NoiseSuppression ? NoiseFilterStatus.Standard : NoiseFilterStatus.Off;
            return;
        }
        if (enhanced is not null) { noiseStatus = NoiseFilterStatus.Enhanced; return; }
        if (enhancedFailed) { noiseStatus = NoiseFilterStatus.EnhancedUnavailable; return; }
        noiseStatus = NoiseFilterStatus.PreparingEnhanced;
        // The ??= keeps at most one load in flight, so repeated calls while loading reuse the same
        // task.
        preparation ??= Task.Run(() =>
        {
            DeepFilterNative? created = null;
            Exception? error = null;
            try { created = DeepFilterNative.Create(); }
            catch (Exception exception) { error = exception; }
            var failed = false;
            lock (gate)
            {
                // Clearing the task here lets a later request start a fresh load. This matters
                // when this one was discarded because the request had been withdrawn.
                preparation = null;
                if (disposed || !wantsEnhanced) { created?.Dispose(); return; }
                if (created is not null)
                {
                    enhanced = created;
                    noiseStatus = NoiseFilterStatus.Enhanced;
                    // Frees the rnnoise state once the enhanced filter takes over.
                    ReleaseStandard();
                }
                else
                {
                    enhancedFailed = true;
                    noiseStatus = NoiseFilterStatus.EnhancedUnavailable;
                    failed = true;
                }
            }
            // Runs outside the lock because ReportFailure takes the gate itself.
            if (failed && error is not null) ReportFailure(error);
        });
    }

    /// <summary>
    /// Rewrites pcm in place. It returns whether the frame should be sent; on false, pcm has been
    /// zeroed.
    /// </summary>
    public bool Process(short[] pcm, MicrophoneOptions options, bool muted, bool pushHeld)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (pcm.Length != 960) throw new ArgumentException("Expected a 20ms mono frame", nameof(pcm));
            Select(options);
            Peak = 0;
            double energy = 0;
            for (var i = 0; i < pcm.Length; i++)
            {
                // Gain saturates instead of wrapping: 20000 at gain 2 gives 40000, which is
                // clamped to 32767.
                pcm[i] = (short)Math.Clamp(pcm[i] * options.Gain, short.MinValue, short.MaxValue);
                var value = pcm[i] / 32768f;
                Peak = Math.Max(Peak, Math.Abs(value));
                energy += value * value;
            }
            // RMS level in dBFS, floored at 1e-5 (-100 dB). A full-scale square wave has an RMS of
            // 1, which gives 0 dB. The level is measured before gating, so meters still move while
            // muted.
            LevelDb = (float)(20 * Math.Log10(Math.Max(1e-5, Math.Sqrt(energy / pcm.Length))));
            if (muted || options.Mode == VoiceInputMode.PushToTalk && !pushHeld)
            {
                // Resetting hangover stops a voice tail from carrying over after the key is
                // released.
                hangover = 0; Transmitting = false; Array.Clear(pcm); return false;
            }
            if (options.NoiseSuppression)
            {
                if (enhanced is not null)
                {
                    // The enhanced filter works on two 480-sample halves, normalised to -1…1.
                    for (var offset = 0; offset < 960; offset += 480)
                    {
                        for (var i = 0; i < 480; i++) block[i] = pcm[offset + i] / 32768f;
                        // On a native failure the filter is dropped, the failure is reported off
                        // the audio path, and this frame is silenced. The next Select marks the
                        // filter unavailable, and rnnoise handles later frames.
                        if (!enhanced.Process(block, enhancedOutput))
                        {
                            enhanced.Dispose();
                            enhanced = null;
                            enhancedFailed = true;
                            noiseStatus = NoiseFilterStatus.EnhancedUnavailable;
                            ThreadPool.QueueUserWorkItem(_ => ReportFailure(new InvalidOperationException("Усиленное шумоподавление остановилось.")));
                            Array.Clear(pcm); Transmitting = false; return false;
                        }
                        for (var i = 0; i < 480; i++)
                            pcm[offset + i] = (short)Math.Clamp(float.IsFinite(enhancedOutput[i]) ? enhancedOutput[i] * 32768f : 0f, short.MinValue, short.MaxValue);
                    }
                }
                else
                {
                    // Creates the rnnoise state lazily. The frame-size check ensures the library's
                    // frame matches the 480-sample halves.
                    if (noise == IntPtr.Zero)
                    {
                        if (rnnoise_get_frame_size() != 480) throw new InvalidOperationException("Неподдерживаемая версия шумоподавления.");
                        noise = rnnoise_create(IntPtr.Zero);
                        if (noise == IntPtr.Zero) throw new OutOfMemoryException();
                    }
                    for (var offset = 0; offset < 960; offset += 480)
                    {
                        // Unlike the enhanced path, rnnoise takes unnormalised short-range values.
                        for (var i = 0; i < 480; i++) block[i] = pcm[offset + i];
                        // Processes in place, passing block as both output and input. The returned
                        // value is ignored.
                        rnnoise_process_frame(noise, block, block);
                        for (var i = 0; i < 480; i++)
                            pcm[offset + i] = (short)Math.Clamp(float.IsFinite(block[i]) ? block[i] : 0f, short.MinValue, short.MaxValue);
                    }
                }
            }
            // Any frame at or above the threshold sets 10 frames of hangover. With a threshold of
            // -42, a -30 dB frame starts transmitting; the following 9 quiet frames are still sent
            // and the 10th is not. The comparison uses the level measured before suppression.
            if (options.Mode == VoiceInputMode.Activation)
            {
                if (LevelDb >= options.ThresholdDb) hangover = 10;
                else if (hangover > 0) hangover--;
                Transmitting = hangover > 0;
            }
            else { hangover = 0; Transmitting = true; }
            if (!Transmitting) Array.Clear(pcm);
            return Transmitting;
        }
    }

    /// <summary>
    /// Can be called repeatedly; it does nothing once the state is freed.
    /// </summary>
    private void ReleaseStandard() { if (noise != IntPtr.Zero) { rnnoise_destroy(noise); noise = IntPtr.Zero; } }

    /// <summary>
    /// Raises the event without holding the gate, so a handler can call back into this object.
    /// Exceptions thrown by subscribers are swallowed.
    /// </summary>
    private void ReportFailure(Exception error)
    {
        lock (gate) { if (disposed) return; }
        try { EnhancedUnavailable?.Invoke(error); } catch { }
    }

    /// <summary>
    /// Clearing wantsEnhanced makes an in-flight load discard its handle. After this, Process
    /// throws and PrepareAsync returns a completed task.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            wantsEnhanced = false;
            ReleaseStandard();
            enhanced?.Dispose();
            enhanced = null;
            noiseStatus = NoiseFilterStatus.Off;
        }
    }

    [DllImport("rnnoise", CallingConvention = CallingConvention.Cdecl)] private static extern int rnnoise_get_frame_size();
    [DllImport("rnnoise", CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr rnnoise_create(IntPtr model);
    [DllImport("rnnoise", CallingConvention = CallingConvention.Cdecl)] private static extern void rnnoise_destroy(IntPtr state);
    /// <summary>
    /// rnnoise takes the output buffer before the input buffer.
    /// </summary>
    [DllImport("rnnoise", CallingConvention = CallingConvention.Cdecl)] private static extern float rnnoise_process_frame(IntPtr state, [In, Out] float[] output, [In] float[] input);
}

public static class PushToTalk
{
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);

    /// <summary>
    /// Only the key part is checked; modifier flags are stripped first.
    /// </summary>
    public static bool Valid(System.Windows.Forms.Keys combination)
    {
        var key = combination & System.Windows.Forms.Keys.KeyCode;
        return MicrophoneShortcut.IsMouseButton(key) ||
            (key >= System.Windows.Forms.Keys.A && key <= System.Windows.Forms.Keys.Z) ||
            (key >= System.Windows.Forms.Keys.D0 && key <= System.Windows.Forms.Keys.D9) ||
            (key >= System.Windows.Forms.Keys.F1 && key <= System.Windows.Forms.Keys.F24) ||
            key is System.Windows.Forms.Keys.CapsLock or System.Windows.Forms.Keys.Space;
    }

    /// <summary>
    /// Needs the main key and every requested modifier down. Extra modifiers held but not requested
    /// do not block: Control|T is held while Ctrl+Shift+T is pressed.
    /// </summary>
    public static bool Held(System.Windows.Forms.Keys combination)
    {
        if (!Valid(combination) || !Down(combination & System.Windows.Forms.Keys.KeyCode)) return false;
        if (combination.HasFlag(System.Windows.Forms.Keys.Control) && !Down(System.Windows.Forms.Keys.ControlKey)) return false;
        if (combination.HasFlag(System.Windows.Forms.Keys.Shift) && !Down(System.Windows.Forms.Keys.ShiftKey)) return false;
        return !combination.HasFlag(System.Windows.Forms.Keys.Alt) || Down(System.Windows.Forms.Keys.Menu);
    }

    private static bool Down(System.Windows.Forms.Keys key)
    {
        // GetAsyncKeyState reports physical buttons, so when the buttons are swapped, the logical
        // left button is read from the physical right.
        if (key is System.Windows.Forms.Keys.LButton or System.Windows.Forms.Keys.RButton && System.Windows.Forms.SystemInformation.MouseButtonsSwapped)
            key = key == System.Windows.Forms.Keys.LButton ? System.Windows.Forms.Keys.RButton : System.Windows.Forms.Keys.LButton;
        // The high bit means the key is down at the moment of the call.
        return (GetAsyncKeyState((int)key) & 0x8000) != 0;
    }
}

/// <summary>
/// Wraps the native filter state so that disposal or finalisation destroys it once. A handle of
/// zero or -1 counts as a failed create.
/// </summary>
internal sealed class DeepFilterNative : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
{
    private DeepFilterNative() : base(true) { }
    public static DeepFilterNative Create()
    {
        var filter = new DeepFilterNative();
        filter.SetHandle(dranodex_df_create());
        if (filter.IsInvalid) { filter.Dispose(); throw new InvalidOperationException("Не удалось включить усиленное шумоподавление."); }
        return filter;
    }
    /// <summary>
    /// The checked cast throws OverflowException rather than truncating a latency above
    /// int.MaxValue.
    /// </summary>
    public int LatencySamples => checked((int)dranodex_df_latency_samples(this));
    /// <summary>
    /// Always passes 480 samples. Only a native result of 1 counts as success.
    /// </summary>
    public bool Process(float[] input, float[] output) => dranodex_df_process(this, input, output, 480) == 1;
    protected override bool ReleaseHandle() { dranodex_df_destroy(handle); return true; }

    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
    [DllImport("dranodex_deepfilter", ExactSpelling = true, SetLastError = false, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr dranodex_df_create();
    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
    [DllImport("dranodex_deepfilter", ExactSpelling = true, SetLastError = false, CallingConvention = CallingConvention.Cdecl)] private static extern nuint dranodex_df_latency_samples(DeepFilterNative state);
    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
    [DllImport("dranodex_deepfilter", ExactSpelling = true, SetLastError = false, CallingConvention = CallingConvention.Cdecl)]
    private static extern int dranodex_df_process(DeepFilterNative state, [In] float[] input, [Out] float[] output, nuint length);
    [System.Runtime.InteropServices.DefaultDllImportSearchPaths(System.Runtime.InteropServices.DllImportSearchPath.AssemblyDirectory | System.Runtime.InteropServices.DllImportSearchPath.SafeDirectories)]
    [DllImport("dranodex_deepfilter", ExactSpelling = true, SetLastError = false, CallingConvention = CallingConvention.Cdecl)] private static extern void dranodex_df_destroy(IntPtr state);
}
