/*
 * Each frame, the renderer turns the effect levels and timers into a table of up to 1310 nozzles,
 * lets a compute shader spawn and move particles from it, and draws them in ten alpha-blended
 * layer passes. Update is the entry point for a frame. It builds the nozzle table and the spawn
 * list on the CPU, writes the simulation constants, dispatches the compute pass and reads back an
 * alive count that lags the GPU. It then draws the particles, optionally over a blur composite
 * made at quarter size, and draws the warning markers on top. Level ramps and the sweep, helix,
 * dove and wave timers are instance state that only the per-frame build advances, so they move
 * only when Update gets a positive dt. LoadContent must run before Update, and UnloadContent or
 * Dispose releases the GPU objects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using MapFlags = Vortice.Direct3D11.MapFlags;
using ZALNOLIN.Core;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Simulator;

public sealed class GpuParticleRenderer : IDisposable
{
    /// <summary>
    /// Element count of the particle buffer. Only the first _activeCapacity slots (at most 120,000
    /// in QualityTable) are dispatched and drawn, so the buffer keeps headroom; at 68 bytes per
    /// particle it takes 13.6 MB.
    /// </summary>
    private const uint ParticleCapacity   = 200_000;
    /// <summary>
    /// Byte stride of one particle, 17 floats; as a structured-buffer stride it has to equal the
    /// size of the shader's particle struct.
    /// </summary>
    private const int ParticleStructSize  = 68;
    /// <summary>
    /// 576 bytes hold 36 float4 slots, laid out by UpdateModuleLightingParams: module colours and x
    /// positions in slots 0–13, back-row colour in 14, dove and spout/helix colours in 15–17,
    /// peacock colours in 18–23, peacock positions in 24–29, then scalar parameters in floats
    /// 120–143.
    /// </summary>
    private const int ModuleLightingBufferBytes = 576;
    /// <summary>
    /// One nozzle is the 16 floats written by EmitNozzle; the buffer holds TotalNozzles of them.
    /// </summary>
    private const int NozzleStructSize    = 64;
    /// <summary>
    /// Cap on new particles per frame. Once this many assignments are queued EmitNozzle stops
    /// adding, so the whole spawns beyond it in a burst frame are lost and not carried over.
    /// </summary>
    private const int MaxSpawnPerFrame    = 65536;

    /// <summary>
    /// Light-source codes written to a nozzle's lightSourceIndex, where -1 means the nozzle has no
    /// own light source. The dove (15), spout/helix (16, 17) and peacock (18 onward) codes are also
    /// the float4 slots that hold those colours in the module lighting buffer.
    /// </summary>
    private const float NoLightSource     = -1f;
    private const float LightSourceDove   = 15f;
    private const float LightSourceDoveRight = 14f;
    private const float LightSourceSpoutHelixLeft  = 16f;
    private const float LightSourceSpoutHelixRight = 17f;
    private const float LightSourcePeacockBase = 18f; // 18..23 for peacock beams 0..5

    /// <summary>
    /// Layer codes stored in float 14 of each nozzle; the EmitNozzle calls pass the same values as
    /// literals, and DrawParticles draws the layers in LayerDrawOrder.
    /// </summary>
    private const float LayerCandelabra    = 0f;
    private const float LayerSweep         = 1f;
    private const float LayerDove          = 2f;
    private const float LayerRing          = 3f;
    private const float LayerHelix         = 4f;
    private const float LayerSpout         = 5f;
    private const float LayerWave          = 6f;
    private const float LayerBazooka       = 7f;
    private const float LayerPeacock       = 8f;
    private const float LayerAdvancedSweep = 9f;

    private const float UnusedFeather  = 0.5f;
    /// <summary>
    /// Mist cutoff age for the straight vertical jets, far above the sub-second mist lives the
    /// tilted jets use.
    /// </summary>
    private const float NoMistCutoff   = 999f;
    /// <summary>
    /// Mask defaults for nozzles without a horizontal mask; only the two bazooka nozzles pass their
    /// own radius and feather.
    /// </summary>
    private const float NoMaskRadiusX  = -1e6f;
    private const float NoMaskFeather  = 1f;
    /// <summary>
    /// Gravity in the simulation's pixel-per-second units, sent to the compute shader. The
    /// launch-speed and mist-life formulas below use the same 1800 as a literal.
    /// </summary>
    private const float Gravity        = 1800f;
    private const float StrokeWidth    = 0.9f;
    private const float BaseSpawnRatePerNozzle = 150f;
    private const int PositionCount    = 7;
    /// <summary>
    /// The largest table the build can fill: 7 × (4 × 40 ring streams + 2 sweep + 10 candelabra) +
    /// 2 bazooka + 4 helix + 14 dove + 13 peacock + 2 spout + 50 wave + 21 advanced sweep = 1310.
    /// </summary>
    private const int TotalNozzles     = 1310;
    public const int AdvancedSweepNozzleCount = 21;
    /// <summary>
    /// Height of the jet baseline above the bottom of the viewport. Each method that needs the
    /// baseline recomputes it as viewport height − 35 + BaselineYOffset.
    /// </summary>
    public const float BaselineMarginPx = 35f;

    /// <summary>
    /// The particle buffer is bound as a UAV for the compute pass and as an SRV for the vertex
    /// shader. Update unsets the UAVs before any draw, and DrawParticles unbinds the SRV
    /// afterwards, so the two bindings never overlap.
    /// </summary>
    private ID3D11Buffer?              _particleBuffer;
    private ID3D11UnorderedAccessView? _particleUav;
    private ID3D11ShaderResourceView?  _particleSrv;
    private ID3D11Buffer?              _nozzleBuffer;
    private ID3D11ShaderResourceView?  _nozzleSrv;
    private ID3D11Buffer?              _spawnAssignmentBuffer;
    private ID3D11ShaderResourceView?  _spawnAssignmentSrv;
    private ID3D11Buffer?              _simParamsBuffer;
    private ID3D11Buffer?              _renderParamsBuffer;
    private ID3D11Buffer?              _moduleLightingBuffer;
    private ID3D11Buffer?              _aliveCounterBuffer;
    private ID3D11UnorderedAccessView? _aliveCounterUav;
    /// <summary>
    /// Three staging copies of the alive counter form a ring. ReadAliveCount writes one per frame
    /// and maps the one written two frames earlier with DoNotWait, so the CPU does not block on the
    /// GPU.
    /// </summary>
    private readonly ID3D11Buffer?[]   _aliveStaging = new ID3D11Buffer?[3];
    private int _aliveFrame;
    private readonly Stopwatch _phaseTimer = new();
    private SimulatorQuality _quality;
    /// <summary>
    /// Number of particle slots in use at the current quality; the defaults match row 0 of
    /// QualityTable.
    /// </summary>
    private uint _activeCapacity = 120_000;
    private float _qualityDensity = 1f;
    /// <summary>
    /// Set by the Quality setter and consumed once by Update, which then clears every particle and
    /// resets the spawn cursor.
    /// </summary>
    private bool _qualityChanged;
    private ID3D11VertexShader?    _warnVertexShader;
    private ID3D11PixelShader?     _warnPixelShader;
    private ID3D11Buffer?          _warnParamsBuffer;

    private ID3D11ComputeShader?    _computeShader;
    private ID3D11VertexShader?     _vertexShader;
    private ID3D11PixelShader?      _pixelShader;
    private ID3D11RasterizerState?  _rasterizerState;
    private ID3D11DepthStencilState? _depthStencilState;
    private ID3D11BlendState?       _blendState;
    private ID3D11VertexShader?     _fullScreenVertexShader;
    private ID3D11PixelShader?      _blurPixelShader;
    private ID3D11PixelShader?      _compositePixelShader;
    private ID3D11PixelShader?      _copyPixelShader;
    private ID3D11SamplerState?     _linearClampSampler;
    private ID3D11Buffer?           _blurParamsBuffer;
    private ID3D11Device?           _device;

    /// <summary>
    /// CPU-side Stopwatch timings of each phase of the last Update, in milliseconds; the GPU work
    /// these calls queue can finish later.
    /// </summary>
    public double LastNozzleBuildMs { get; private set; }
    public double LastComputeDispatchMs { get; private set; }
    public double LastParticleDrawMs { get; private set; }
    public double LastWarningsDrawMs { get; private set; }
    public double LastUpdateTotalMs { get; private set; }

    /// <summary>
    /// One fractional spawn carry per nozzle slot, indexed by the nozzle's position in the table.
    /// Ring stream counts change how many nozzles come before the later effects, so when those
    /// counts change a slot can pass to a different jet.
    /// </summary>
    private readonly float[] _spawnAccumulators = new float[1310];
    /// <summary>
    /// Advanced sweep state: three nozzles for each of the 7 modules. SetAdvancedSweepState sets
    /// the angles and on flags, and the build ramps the levels toward them.
    /// </summary>
    private readonly double[] _advancedAngleDegrees = new double[AdvancedSweepNozzleCount];
    private readonly bool[] _advancedWaterOn = new bool[AdvancedSweepNozzleCount];
    private readonly float[] _advancedWaterLevel = new float[AdvancedSweepNozzleCount];
    /// <summary>
    /// CPU staging for the spawn list: entry k names the nozzle that spawns the k-th new particle
    /// this frame. Only the first totalSpawn entries are uploaded.
    /// </summary>
    private readonly uint[] _spawnAssignmentScratch = new uint[MaxSpawnPerFrame];

    /// <summary>
    /// Advanced sweep tuning: the rise time of the linear water ramp, a height factor applied on
    /// top of the group-A sweep height, and the thickness, jitter, life, gravity and spawn factors
    /// passed to these nozzles.
    /// </summary>
    public float AdvancedSweepWaterRiseSeconds { get; set; } = 0.2f;
    public float AdvancedSweepHeightScale { get; set; } = 1f;
    public float AdvancedSweepThicknessScale { get; set; } = 1.5f;
    public float AdvancedSweepJitterScale { get; set; } = 2.5f;
    public float AdvancedSweepStreamEndApexFactor { get; set; } = 0.95f;
    public float AdvancedSweepGravityScale { get; set; } = 1f;
    public float AdvancedSweepSpawnRateMultiplier { get; set; } = 4f;

    /// <summary>
    /// Entries past the end of the list, or all entries when the list is null, get water off but
    /// keep their last angle. Entries beyond the 21st are ignored.
    /// </summary>
    public void SetAdvancedSweepState(IReadOnlyList<SweepValveState> states)
    {
        for (int i = 0; i < AdvancedSweepNozzleCount; i++)
        {
            if (states is null || i >= states.Count)
            {
                _advancedWaterOn[i] = false;
                continue;
            }
            _advancedAngleDegrees[i] = states[i].AngleDegrees;
            _advancedWaterOn[i] = states[i].WaterOn;
        }
    }

    /// <summary>
    /// One small constant buffer per draw pass, holding that pass's layer code in its first float.
    /// </summary>
    private ID3D11Buffer?[]?           _layerParamsBuffers;
    /// <summary>
    /// Pass order under the alpha blend: peacock is drawn first and candelabra last, so candelabra
    /// particles land on top.
    /// </summary>
    private static readonly float[]    LayerDrawOrder      = { 8f, 7f, 6f, 9f, 5f, 4f, 3f, 2f, 1f, 0f };

    /// <summary>
    /// Target levels from 0 to 5 for group A (even positions 0, 2, 4, 6) and, below, for group B
    /// (odd positions). The build clamps them to 0–5 and eases toward them with LevelRamp before
    /// use.
    /// </summary>
    public float Ring1Level { get; set; } = 0f;
    public float Ring3Level { get; set; } = 0f;
    public float Ring4Level { get; set; } = 0f;
    public float Ring5Level { get; set; } = 0f;
    public float CandelabraLevel { get; set; } = 0f;
    public float SweepLevel { get; set; } = 0f;

    public float Ring1LevelB { get; set; } = 0f;
    public float Ring3LevelB { get; set; } = 0f;
    public float Ring4LevelB { get; set; } = 0f;
    public float Ring5LevelB { get; set; } = 0f;
    public float CandelabraLevelB { get; set; } = 0f;
    public float SweepLevelB { get; set; } = 0f;

    /// <summary>
    /// Effect levels from 0 to 5. Bazooka, helix, doves, peacock and spout ease through their own
    /// ramps, while WaveLevel is used directly.
    /// </summary>
    public float BazookaLevel { get; set; }
    public float HelixLevel { get; set; }
    public float DovesLevel { get; set; }
    public bool DovesAreCyclones { get; set; }
    public bool DoveSpazFast { get; set; }
    public float PeacockLevel { get; set; }
    public float SpoutLevel { get; set; }
    public float SpoutHalfGapPx { get; set; }
    public float WaveLevel { get; set; }
    public float WaveOffsetX { get; set; }
    public float WaveOffsetY { get; set; }

    /// <summary>
    /// Streams per ring for groups A and B; the setters clamp to 0–40. The Ring1 counts also set
    /// the span that places the sweep, candelabra and advanced sweep nozzles, and the scene edges.
    /// </summary>
    private int _ring1Count  = 16;
    private int _ring3Count  = 9;
    private int _ring4Count  = 5;
    private int _ring5Count  = 1;
    private int _ring1CountB = 16;
    private int _ring3CountB = 9;
    private int _ring4CountB = 5;
    private int _ring5CountB = 1;

    private const int MaxStreamsPerRing = 40;

    public int Ring1Count  { get => _ring1Count;  set => _ring1Count  = Math.Clamp(value, 0, MaxStreamsPerRing); }
    public int Ring3Count  { get => _ring3Count;  set => _ring3Count  = Math.Clamp(value, 0, MaxStreamsPerRing); }
    public int Ring4Count  { get => _ring4Count;  set => _ring4Count  = Math.Clamp(value, 0, MaxStreamsPerRing); }
    public int Ring5Count  { get => _ring5Count;  set => _ring5Count  = Math.Clamp(value, 0, MaxStreamsPerRing); }
    public int Ring1CountB { get => _ring1CountB; set => _ring1CountB = Math.Clamp(value, 0, MaxStreamsPerRing); }
    public int Ring3CountB { get => _ring3CountB; set => _ring3CountB = Math.Clamp(value, 0, MaxStreamsPerRing); }
    public int Ring4CountB { get => _ring4CountB; set => _ring4CountB = Math.Clamp(value, 0, MaxStreamsPerRing); }
    public int Ring5CountB { get => _ring5CountB; set => _ring5CountB = Math.Clamp(value, 0, MaxStreamsPerRing); }

    /// <summary>
    /// Gap between neighbouring ring streams. Each ring multiplies it by its own
    /// RingSpacingMultiplier entry, while the sweep and candelabra offsets and the scene edges use
    /// entry 0.
    /// </summary>
    public float RingSpacing      { get; set; } = 5.126935f;
    public float[] RingSpacingMultiplier { get; } = new float[] { 1f, 1f, 1f, 1f };

    /// <summary>
    /// Unscaled peak heights for the four rings, indexed 0–3 for Ring1, Ring3, Ring4 and Ring5.
    /// </summary>
    public static readonly float[] RingBaseMaxHeight   = { 100f, 200f, 250f, 350f };
    /// <summary>
    /// Relative spawn rates per ring: Ring1 and Ring3 streams emit at 60% of the 150-per-second
    /// base.
    /// </summary>
    private static readonly float[] RingSpawnMultiplier = { 0.6f, 0.6f, 1f, 1f };

    public float[] RingThicknessScale { get; } = new float[] { 1f, 1f, 1f, 1f };
    /// <summary>
    /// Per-ring length factors for groups A and B. RingLengthScale[3] also sets the cyclone heights
    /// of both dove units.
    /// </summary>
    public float[] RingLengthScale    { get; } = new float[] { 1.648f, 1.260196397480206f, 1.0529571661120617f, 1.1521122297588242f };
    public float[] RingLengthScaleB   { get; } = new float[] { 1.648f, 1.260196397480206f, 1.0529571661120617f, 1.1521122297588242f };
    public float[] RingMasterScale    { get; } = new float[] { 1f, 1f, 1f, 1f };

    public float GroupsMasterScale { get; set; } = 1f;

    /// <summary>
    /// Fractional height spread that NozzleHeightJitter applies to each Ring1, Ring3 and Ring4
    /// stream; Ring5 streams are never jittered.
    /// </summary>
    public float RingHeightVariance { get; set; } = 0.05942251494229647f;
    public float RingHeightVarianceB { get; set; } = 0.05942251494229647f;

    /// <summary>
    /// Gives each (ring, stream) pair a fixed pseudo-random offset in [−variance, variance). The
    /// pair is hashed, the low 24 bits become r in [0, 1), and r is mapped to [−1, 1) and scaled.
    /// The same pair yields the same value every frame, so the jitter is a steady height pattern
    /// rather than flicker.
    /// </summary>
    private static float NozzleHeightJitter(int ringIndex, int nozzleIndex, float variance)
    {
        unchecked
        {
            // The unchecked block lets the constant cast and the multiplies wrap instead of
            // throwing.
            uint h = (uint)((ringIndex * 10007 + nozzleIndex) * (int)0x9E3779B1);
            h = (h ^ (h >> 15)) * 0x85EBCA77;
            h = (h ^ (h >> 13)) & 0xFFFFFF;
            // 16777216 is 2^24, so r stays below 1.
            float r = h / 16777216f;
            // With the default variance 0.0594, r = 0.75 gives (1.5 − 1) × 0.0594 ≈ +0.0297, a
            // stream about 3% taller.
            return (r * 2f - 1f) * variance;
        }
    }

    public float CandelabraMasterScale { get; set; } = 1f;

    /// <summary>
    /// Ease durations in seconds. The rise time applies when the new target is above the value the
    /// ramp started from, and the fall time otherwise. A duration at or below 0.0001 snaps straight
    /// to the target. The wave rise and fall times also shape the wave row timings.
    /// </summary>
    public float Ring1RiseSeconds     { get; set; } = 2.0f;
    public float Ring1FallSeconds     { get; set; } = 2.0f;
    public float Ring3RiseSeconds     { get; set; } = 1.5f;
    public float Ring3FallSeconds     { get; set; } = 1.5f;
    public float Ring4RiseSeconds     { get; set; } = 1.2f;
    public float Ring4FallSeconds     { get; set; } = 1.2f;
    public float Ring5RiseSeconds     { get; set; } = 1.0f;
    public float Ring5FallSeconds     { get; set; } = 1.0f;
    public float SweepRiseSeconds     { get; set; } = 1.5f;
    public float SweepFallSeconds     { get; set; } = 2.533178374872235f;
    public float CandelabraRiseSeconds { get; set; } = 1.8f;
    public float CandelabraFallSeconds { get; set; } = 1.0f;
    public float PeacockRiseSeconds    { get; set; } = 1.2f;
    public float PeacockFallSeconds    { get; set; } = 3.0f;
    public float HelixRiseSeconds      { get; set; } = 2.3f;
    public float HelixFallSeconds      { get; set; } = 3.0f;
    public float SpoutRiseSeconds      { get; set; } = 2.1f;
    public float SpoutFallSeconds      { get; set; } = 0.5f;
    public float DovesRiseSeconds      { get; set; } = 1.5f;
    public float DovesFallSeconds      { get; set; } = 1.5f;
    public float BazookaRiseSeconds    { get; set; } = 2.0f;
    public float BazookaFallSeconds    { get; set; } = 3.5f;
    public float WaveRiseSeconds       { get; set; } = 0.2f;
    public float WaveFallSeconds       { get; set; } = 0.3f;

    /// <summary>
    /// One ramp per group and ring, plus one per effect. Each ramp keeps its own start, target and
    /// elapsed time across frames.
    /// </summary>
    private readonly LevelRamp _ring1RampA       = new();
    private readonly LevelRamp _ring1RampB       = new();
    private readonly LevelRamp _ring3RampA       = new();
    private readonly LevelRamp _ring3RampB       = new();
    private readonly LevelRamp _ring4RampA       = new();
    private readonly LevelRamp _ring4RampB       = new();
    private readonly LevelRamp _ring5RampA       = new();
    private readonly LevelRamp _ring5RampB       = new();
    private readonly LevelRamp _sweepRampA       = new();
    private readonly LevelRamp _sweepRampB       = new();
    private readonly LevelRamp _candelabraRampA  = new();
    private readonly LevelRamp _candelabraRampB  = new();
    private readonly LevelRamp _bazookaRamp      = new();
    private readonly LevelRamp _helixRamp        = new();
    private readonly LevelRamp _dovesRamp        = new();
    private readonly LevelRamp _peacockRamp      = new();
    private readonly LevelRamp _spoutRamp        = new();

    /// <summary>
    /// Eases a value from where it stands toward the latest target with a cubic ease-in-out. The
    /// first call snaps to the target, so jets that are already on when the renderer starts appear
    /// at full height instead of rising.
    /// </summary>
    private sealed class LevelRamp
    {
        public float Current { get; private set; }
        private float _start, _target, _elapsed;
        private bool _initialized;

        public float Advance(float dt, float rawTarget, float riseSeconds, float fallSeconds)
        {
            if (!_initialized)
            {
                Current = rawTarget;
                _start = rawTarget;
                _target = rawTarget;
                _initialized = true;
                return Current;
            }
            // A new target restarts the ease from the current value, so reversing mid-ramp stays
            // continuous. The comparison is exact, so any change in the incoming float restarts
            // the timer.
            if (rawTarget != _target)
            {
                _start   = Current;
                _target  = rawTarget;
                _elapsed = 0f;
            }
            // Direction is judged against the start of this ramp, not against the current value.
            float duration = _target > _start ? riseSeconds : fallSeconds;
            if (duration <= 1e-4f)
            {
                Current = _target;
                return Current;
            }
            _elapsed += dt;
            float t = Math.Clamp(_elapsed / duration, 0f, 1f);
            // Example: rising from 0 to 5 over 2 s, at 0.5 s t = 0.25, eased = 0.0625 and Current
            // = 0.3125; at 1 s t = 0.5, eased = 0.5 and Current = 2.5.
            float eased = t < 0.5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f;
            Current = _start + (_target - _start) * eased;
            return Current;
        }
    }
    /// <summary>
    /// Mist blur: Amount is the blur sigma in downscaled texels, Feathering is passed in the
    /// composite's opacity slot, and the tint and intensity go to the composite pass.
    /// </summary>
    public float MistBlurAmount { get; set; } = 6f;
    public float MistBlurFeathering { get; set; } = 0.6f;

    public float MistBlurTintR { get; set; } = 0.85f;
    public float MistBlurTintG { get; set; } = 0.15f;
    public float MistBlurTintB { get; set; } = 0.75f;
    public float MistBlurIntensity { get; set; } = 20f;

    /// <summary>
    /// Horizontal offset of each of the 7 modules from the stage centre. The instance array starts
    /// as a copy, so editing it leaves DefaultPositionOffsetX unchanged.
    /// </summary>
    public float[] PositionOffsetX         { get; } = (float[])DefaultPositionOffsetX.Clone();
    public static readonly float[] DefaultPositionOffsetX = { -380f, -248f, -121f, 4f, 130f, 260f, 399f };

    /// <summary>
    /// Left and right light colours per module. They feed the lighting buffer and the warning
    /// check, which treats a colour close to UnlitTint as off.
    /// </summary>
    public (float R, float G, float B)[] ModuleLeftColors  { get; } = CreateDefaultModuleColors();
    public (float R, float G, float B)[] ModuleRightColors { get; } = CreateDefaultModuleColors();

    /// <summary>
    /// Distance on each side of a module's centre at which its left and right light sources sit.
    /// </summary>
    public float ModuleLeftRightSpreadPx { get; set; } = 55f;

    /// <summary>
    /// Own colours for the two dove units and the spout/helix sides. When the matching HasOwnColor
    /// flag is false, the nozzles get no light-source code.
    /// </summary>
    public (float R, float G, float B) DoveColor { get; set; } = UnlitTint;
    public bool DoveHasOwnColor { get; set; } = true;
    public (float R, float G, float B) DoveRightColor { get; set; } = UnlitTint;
    public bool DoveRightHasOwnColor { get; set; } = true;

    public (float R, float G, float B) SpoutHelixLeftColor  { get; set; } = UnlitTint;
    public bool SpoutHelixLeftHasOwnColor { get; set; } = true;
    public (float R, float G, float B) SpoutHelixRightColor { get; set; } = UnlitTint;
    public bool SpoutHelixRightHasOwnColor { get; set; } = true;

    /// <summary>
    /// Six peacock light colours. A light whose flag is false is written as black, and if no flag
    /// is true the peacock nozzles get no light-source code.
    /// </summary>
    public (float R, float G, float B)[] PeacockLightColors { get; } = CreateDefaultPeacockLightColors();
    public bool[] PeacockLightHasOwnColor { get; } = new bool[] { true, true, true, true, true, true };

    public (float R, float G, float B) BackRowColor { get; set; } = (0f, 0f, 0f);

    /// <summary>
    /// Colour of an unlit fixture; IsLightOn counts any colour within 0.05 of it as off.
    /// </summary>
    public static readonly (float R, float G, float B) UnlitTint = (40f / 255f, 42f / 255f, 46f / 255f);

    private static (float R, float G, float B)[] CreateDefaultModuleColors()
    {
        var arr = new (float R, float G, float B)[7];
        for (int i = 0; i < arr.Length; i++) arr[i] = UnlitTint;
        return arr;
    }

    private static (float R, float G, float B)[] CreateDefaultPeacockLightColors()
    {
        var arr = new (float R, float G, float B)[6];
        for (int i = 0; i < arr.Length; i++) arr[i] = UnlitTint;
        return arr;
    }

    /// <summary>
    /// Scene fade limits sent to the render shaders: side margins and feathering beyond the
    /// outermost Ring1 spans, and a bottom margin and feathering below the baseline.
    /// </summary>
    public float SceneEdgeMarginPx { get; set; } = 60f;
    public float SceneEdgeFeatherPx { get; set; } = 100f;
    public float SceneBottomMarginPx { get; set; } = 15f;
    public float SceneBottomFeatherPx { get; set; } = 30f;
    /// <summary>
    /// Shifts of the baseline and the stage centre, applied wherever the build or the shader
    /// constants compute positions.
    /// </summary>
    public float BaselineYOffset { get; set; } = 3.2f;
    public float CenterXOffset { get; set; } = -40.8f;

    /// <summary>
    /// ShowRings gates ring water completely: while it is false, every ring stream gets zero height
    /// and zero spawn rate whatever its level. MistBlurEnabled adds the quarter-size blur composite
    /// under the particles.
    /// </summary>
    public bool ShowRings { get; set; }
    public bool MistBlurEnabled { get; set; }

    private const int SweepCount = 2;
    /// <summary>
    /// Sweep tuning: base height, the seek time from rest to the edge, the amplitudes, and the time
    /// of one edge-to-edge pass. The long amplitude only affects timing, through the period scale
    /// SweepAmplitudeDegrees / SweepAmplitudeDegreesLong, which is 15 / 9.5 ≈ 1.579 with the
    /// defaults.
    /// </summary>
    public const float SweepBaseMaxHeight = 150f;
    public const float SweepSeekSecondsLong = 1f;
    public float SweepEdgeOffsetPx      { get; set; } = 5f;
    public float SweepEdgeOffsetPxB     { get; set; } = 5f;
    public float SweepLengthScale       { get; set; } = 1.3078737791753937f;
    public float SweepLengthScaleB      { get; set; } = 1.3078737791753937f;
    public float SweepMasterScale       { get; set; } = 0.969f;
    public float SweepThicknessScale    { get; set; } = 0.4f;
    public float SweepSpawnRateMultiplier { get; set; } = 12f;
    public float SweepJitterScale       { get; set; } = 3.899f;
    /// <summary>
    /// Values above 0.001 switch the oscillation on; setting it to 0 starts a return to centre.
    /// </summary>
    public float SweepEdgeToEdgeSecondsLong { get; set; } = 1f;
    public float SweepAmplitudeDegrees     { get; set; } = 15f;
    public float SweepAmplitudeDegreesShort { get; set; } = 10f;
    public float SweepAmplitudeDegreesLong  { get; set; } = 9.5f;
    /// <summary>
    /// When true the right jet tilts opposite to the left one; when false both tilt the same way.
    /// </summary>
    public bool SweepOpposing { get; set; } = true;

    /// <summary>
    /// Mist life multiplier, and a cast-off time that is rescaled by the actual edge-to-edge time
    /// against the 4.2 s reference.
    /// </summary>
    public float SweepMistLifeScale { get; set; } = 1.251f;
    public float SweepMistCastOffSeconds { get; set; } = 7.319f;
    private const float SweepMistReferenceEdgeToEdgeSeconds = 4.2f;

    /// <summary>
    /// Tuning for the pair of angled bazooka jets, mirrored about the centre: angle from vertical
    /// (clamped to 0–89°), a factor on the horizontal direction, the spacing of the pair, particle
    /// life and feathering, and a horizontal mask.
    /// </summary>
    public float BazookaLengthScale { get; set; } = 0.75f;
    public float BazookaAngleDegrees { get; set; } = 30.0f;
    public float BazookaDistanceScale { get; set; } = 1.0f;
    public float BazookaGravityScale  { get; set; } = 1.0f;
    public float BazookaSpacing { get; set; } = 874.86f;
    public float BazookaLifeSeconds { get; set; } = 0.72f;
    public float BazookaLifeFeatherSeconds { get; set; }
    public float BazookaJitterScale { get; set; } = 1.0f;
    public float BazookaMaskRadiusX { get; set; } = 39.199993f;
    public float BazookaMaskFeatherPx { get; set; } = 80.44636523854163f;
    public float BazookaOffsetX { get; set; } = 6.6f;
    public float BazookaOffsetY { get; set; } = 0f;
    public float BazookaThicknessScale { get; set; } = 1.6f;
    public const float BazookaBaseMaxHeight = 530f;
    private const float BazookaBasePps = 600f;
    public float BazookaSpawnRateMultiplier { get; set; } = 1f;
    private const int BazookaCount = 2;

    /// <summary>
    /// Helix tuning: four jets on a circle of HelixRadius that turns at HelixRotationSpeedRps. Only
    /// the x of each point is used, so the circle is seen edge-on.
    /// </summary>
    public float HelixLengthScale     { get; set; } = 0.8662857317924421f;
    public float HelixRadius          { get; set; } = 21.274237251281738f;
    public float HelixRotationSpeedRps { get; set; } = 0.5f;
    public float HelixOffsetX          { get; set; } = DefaultPositionOffsetX[3];
    public float HelixOffsetY          { get; set; } = 0f;
    public float HelixThicknessScale   { get; set; } = 1f;
    /// <summary>
    /// Cyclone mode for the doves: the outer jets tilt by the outer angle, spin faster, spawn more
    /// and are thicker than in the plain fan, and the centre jet is thicker again.
    /// </summary>
    public float CycloneOuterTiltDegrees { get; set; } = 12f;
    public float CycloneSpinMultiplier { get; set; } = 4.5f;
    public float CycloneSpawnMultiplier { get; set; } = 8f;
    public float CycloneThicknessMultiplier { get; set; } = 1.8f;
    public float CycloneCenterThicknessMultiplier { get; set; } = 2.5f;
    public float CycloneLevelHeightScale { get; set; } = 0.8f;
    private const float CycloneOuterHeightFraction = 0.8f;
    private const float CycloneNozzleRadiusPx = 6f;
    public const float HelixBaseMaxHeight = 350f;
    private const float HelixBasePps = 400f;
    private const int HelixCount = 4;

    /// <summary>
    /// Dove fan tuning. At full level the fan turns at this rate, except that the unit named by
    /// DoveSpazUnitIndex stands still, or spins six times faster when DoveSpazFast is set. The
    /// default −1 selects neither unit.
    /// </summary>
    public float DovesRotationSpeedRps { get; set; } = 0.3f;
    public int DoveSpazUnitIndex { get; set; } = -1;
    private const float DoveSpazFastMultiplier = 6f;
    public float DovesLifeScale        { get; set; } = 0.5453201508939186f;
    public float DovesCastOffSeconds   { get; set; } = 0.11719207910246074f;
    public float DovesLengthScale      { get; set; } = 0.6912f;
    public float DovesFanAngleDegrees  { get; set; } = 37.93416049588532f;
    public float DovesSpacing          { get; set; } = 376.99981779085846f;
    public float DovesOffsetX          { get; set; } = DefaultPositionOffsetX[3];
    public float DovesOffsetY          { get; set; } = 0f;
    public float DovesThicknessScale   { get; set; } = 1f;
    public const float DovesBaseMaxHeight = 250f;
    private const float DovesBasePps = 800f;
    public const float DovesBaseOffsetY = 5f;
    private const int DovesUnits = 2;
    private const int DovesNozzlesPerUnit = 7;
    private const int DovesCount = 14;
    /// <summary>
    /// Rotation phase of each dove unit in radians, advanced only at full level or in cyclone mode.
    /// </summary>
    private readonly float[] _dovesRotationPhase = new float[DovesUnits];

    /// <summary>
    /// Per-nozzle peacock tables with 13 entries each. Index 0 is the leftmost nozzle, at the 165°
    /// end of the default arc.
    /// </summary>
    public float[] PeacockLengthScale { get; } = new float[] { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 0.8899706940125341f };
    public float[] PeacockLifeScale    { get; } = new float[] { 0.7216906485297083f, 0.5016320083366275f, 0.4385269892436442f, 0.39807503804061956f, 0.35924119639314146f, 0.375421938025597f, 0.5809178355479296f, 0.39810294085802555f, 0.44014508184138417f, 0.48706933831972644f, 0.5129586101052555f, 0.6084251415938378f, 0.8624633558589113f };
    public float[] PeacockCastOffSeconds { get; } = new float[] { 0.150f, 0.150f, 0.150f, 0.150f, 0.150f, 0.150f, 0.150f, 0.150f, 0.150f, 0.150f, 0.150f, 0.150f, 0.2227242286001406f };
    /// <summary>
    /// Peacock tilt per nozzle, copied from the base table so that edits stay with this instance.
    /// </summary>
    public float[] PeacockTilt         { get; } = (float[])PeacockBaseTiltDegrees.Clone();
    private static readonly float[] PeacockBaseTiltDegrees = { -61.807785f, -47.897404f, -37.004326f, -26.408216f, -15.807783f, -8.41254f, -0.10043242f, 9.216f, 20.22681f, 27.722486f, 37.807785f, 48.5f, 58.192215f };
    public float PeacockMasterScale    { get; set; } = 1f;
    public float PeacockOffsetX        { get; set; } = DefaultPositionOffsetX[3];
    public float PeacockOffsetY        { get; set; } = 0f;
    public float PeacockThicknessScale { get; set; } = 1f;
    /// <summary>
    /// The 13 nozzles sit on an arc of this radius, spanning this many degrees centred on straight
    /// up.
    /// </summary>
    public float PeacockArcRadius      { get; set; } = 20f;
    public float PeacockArcSpanDegrees { get; set; } = 150f;
    /// <summary>
    /// Peacock beam lighting: the aim angles of the six lights, beam width and floor, distance
    /// falloff, and the wash and spill parameters, all copied into the lighting buffer with clamps.
    /// </summary>
    public float[] PeacockLightAimDegrees { get; } = new float[] { -55f, -33f, -11f, 11f, 33f, 55f };
    public float PeacockBeamSigmaDegrees { get; set; } = 32f;
    public float PeacockBeamFloor { get; set; } = 0.12f;
    public float PeacockBeamFalloffPx { get; set; } = 280f;
    public float PeacockBeamFalloffMin { get; set; } = 0.45f;
    public float PeacockLightSpacingPx { get; set; } = 17f;
    public float PeacockLightOffsetYPx { get; set; } = -4f;
    public float PeacockWashStrength { get; set; } = 1.0f;
    public float PeacockWashStart { get; set; } = 0.09f;
    public float PeacockWashEnd { get; set; } = 0.65f;
    public float PeacockWashMaxCenter { get; set; } = 0.55f;
    public float PeacockWashMaxOuter { get; set; } = 1.00f;
    public float PeacockSpillStrength { get; set; } = 1.0f;
    public float PeacockSpillSigmaDegrees { get; set; } = 32f;
    public float PeacockSpillFalloffPx { get; set; } = 420f;
    public float PeacockSpillFeatherPx { get; set; } = 70f;
    private const int PeacockCount = 13;
    public const float PeacockBaseMaxHeight = 375f;
    private const float PeacockBasePps = 1200f;

    /// <summary>
    /// Two vertical spout jets sit SpoutHalfGapPx either side of the spout centre, each with half
    /// of SpoutThicknessScale.
    /// </summary>
    public float SpoutLengthScale { get; set; } = 0.8468965134780419f;
    public float SpoutThicknessScale { get; set; } = 1.9960246086120606f;
    public float SpoutOffsetX     { get; set; } = DefaultPositionOffsetX[3];
    public float SpoutOffsetY     { get; set; } = 0f;
    public const float SpoutBaseMaxHeight = 580f;
    private const int SpoutCount = 2;
    /// <summary>
    /// Spin-down break points as fractions of HelixSpinDownSeconds. Each point reached starts a
    /// spout break, and the last one fires when the spin-down ends.
    /// </summary>
    private static readonly float[] HelixSpinDownBreakFractions = { 0.13397460449207302f, 0.2928932188134527f, 0.5f, 1.0f };
    public float HelixSpinDownSeconds   { get; set; } = 2.0f;
    public float HelixSpoutBreakDuration { get; set; } = 0.14f;
    /// <summary>
    /// Helix spin-down and spout-break state carried between frames.
    /// </summary>
    private bool _helixWasOn;
    private bool _helixSpinDownActive;
    private float _helixSpinDownElapsed;
    private float _helixSpinDownStartSpeedRps;
    private int _helixSpinDownNextBreak;
    private bool _spoutBreakActive;
    private float _spoutBreakElapsed;

    /// <summary>
    /// Wave row tuning: 50 vertical jets spread evenly between the start and end offsets, stretched
    /// about their midpoint by WaveSpreadScale.
    /// </summary>
    public float WaveLengthScale     { get; set; } = 0.9566666651010782f;
    public float WaveStartOffsetX    { get; set; } = -392.397826339962f;
    public float WaveEndOffsetX      { get; set; } = 427.2143836551452f;
    public float WaveThicknessScale  { get; set; } = 2.0f;
    public bool WaveAnimate          { get; set; } = true;
    /// <summary>Set by the diagnostics dialog while an element's animation is unchecked, to hold it still for calibration.</summary>
    public bool CenterElementForTesting { get; set; }
    public float WaveSpreadScale     { get; set; } = 1.0f;
    public float WaveSpawnRateMultiplier { get; set; } = 1f;
    public float WaveJitterScale     { get; set; } = 6.0f;
    public const float WaveBaseOffsetY = 5f;
    public const float WaveBaseMaxHeight = 240f;
    /// <summary>
    /// Wave spawn is 140 per second for a jet 250 px high and is proportional to height.
    /// </summary>
    private const float WaveBaseSpawn = 140f;
    private const float WaveSpawnNormalizeHeight = 250f;
    private const int WaveCount = 50;
    /// <summary>
    /// Free-running chase timing: each valve holds for 0.2 s and starts 0.1 s after its left
    /// neighbour.
    /// </summary>
    private const float WaveHoldDuration = 0.2f;
    private const float WaveStepBetween = 0.1f;
    /// <summary>
    /// _waveTime drives the free-running chase. _activeWaveElapsedSeconds is the time since the
    /// configured wave started, and _activeWaveStartCol identifies that start so that repeated
    /// calls do not reset it.
    /// </summary>
    private float _waveTime;
    private float _activeWaveElapsedSeconds;
    private int _activeWaveStartCol = int.MinValue;

    /// <summary>
    /// Sweep motion state: time in the current phase, whether the last frame was oscillating,
    /// whether a return to centre is running, the raw value it returns from, and the last frame's
    /// raw value.
    /// </summary>
    private float _sweepActiveTime;
    private bool _sweepWasActive;
    private bool _sweepReturning;
    private float _sweepReturnStartRaw;
    private float _sweepLastRaw;

    /// <summary>
    /// A non-null value sets the configured wave clock to that time on every frame; null lets it
    /// advance with dt again.
    /// </summary>
    public void PinActiveWaveElapsed(float? seconds) => _wavePinnedSeconds = seconds;

    /// <summary>
    /// A null config clears the wave. A call with the same startCol only swaps the config and keeps
    /// the running clock; a new startCol restarts the clock at the activation time, floored at
    /// zero.
    /// </summary>
    public void SetActiveWave(WaveConfig? config, int startCol, float elapsedAtActivationSeconds = 0f)
    {
        if (config is null)
        {
            ActiveWaveConfig = null;
            _activeWaveStartCol = int.MinValue;
            return;
        }
        if (startCol != _activeWaveStartCol)
        {
            _activeWaveStartCol       = startCol;
            _activeWaveElapsedSeconds = Math.Max(0f, elapsedAtActivationSeconds);
        }
        ActiveWaveConfig = config;
    }

    public WaveConfig? ActiveWaveConfig { get; private set; }

    private float? _wavePinnedSeconds;

    /// <summary>
    /// Timing maps for the two actions, rebuilt only when an action compares unequal to the cached
    /// one.
    /// </summary>
    private (Dictionary<int, int> posMap, int stepCount) _cachedWaveTimingResult1;
    private WaveAction? _cachedWaveTimingAction1;
    private (Dictionary<int, int> posMap, int stepCount) _cachedWaveTimingResult2;
    private WaveAction? _cachedWaveTimingAction2;

    /// <summary>
    /// Per-valve Wave2 state: the current height fraction, last frame's fraction from whichever
    /// rule drove the valve, and whether Wave2 drove it last frame.
    /// </summary>
    private readonly float[] _wave2ValveLevel = new float[WaveCount];
    private readonly float[] _wave2PrevFraction = new float[WaveCount];
    private readonly bool[] _wave2WasInControl = new bool[WaveCount];

    /// <summary>
    /// Whether each valve had water in the last build; the module warning check reads it.
    /// </summary>
    private readonly bool[] _waveValveHasWater = new bool[WaveCount];
    /// <summary>
    /// Per-valve overrides. A null entry leaves the valve to the next rule in the build, and
    /// entries past the end of a shorter array count as null.
    /// </summary>
    private bool?[]? _individualValveOverrides;
    private bool?[]? _wave2ValveStates;

    public void SetIndividualWaveValveOverrides(bool?[]? valves)
    {
        _individualValveOverrides = valves;
    }

    public void SetWave2ValveStates(bool?[]? states)
    {
        _wave2ValveStates = states;
    }

    /// <summary>
    /// Inclusive valve ranges for modules 1–7, indexed by module number − 1. Module 4 has eight
    /// valves, the others seven.
    /// </summary>
    private static readonly (int start, int end)[] WaveModuleRanges = new[]
    {
        (0, 6), (7, 13), (14, 20), (21, 28), (29, 35), (36, 42), (43, 49)
    };

    /// <summary>
    /// Creates every buffer, view, shader and state the renderer uses, loading the compiled shaders
    /// from shaderDirectory. With a shader file missing it creates nothing and the renderer stays
    /// unloaded, so Update draws nothing. The offscreen blur targets are created later, on first use.
    /// </summary>
    public void LoadContent(ID3D11Device device, string shaderDirectory)
    {
        if (!new[] { "ParticleUpdate.cso", "ParticleRender.vs.cso", "ParticleRender.ps.cso", "PostProcess.vs.cso", "PostProcess.blur.ps.cso",
                "PostProcess.composite.ps.cso", "PostProcess.copy.ps.cso", "ModuleWarning.vs.cso", "ModuleWarning.ps.cso" }
            .All(name => File.Exists(Path.Combine(shaderDirectory, name))))
            return;
        _device = device;

        // Structured particle buffer bindable as both UAV and SRV; Default usage keeps it
        // GPU-only.
        _particleBuffer = device.CreateBuffer(new BufferDescription
        {
            ByteWidth           = ParticleCapacity * ParticleStructSize,
            BindFlags           = BindFlags.ShaderResource | BindFlags.UnorderedAccess,
            Usage               = ResourceUsage.Default,
            CPUAccessFlags      = CpuAccessFlags.None,
            MiscFlags           = ResourceOptionFlags.BufferStructured,
            StructureByteStride = ParticleStructSize,
        });

        _particleUav = device.CreateUnorderedAccessView(_particleBuffer,
            new UnorderedAccessViewDescription
            {
                ViewDimension = UnorderedAccessViewDimension.Buffer,
                Format        = Format.Unknown,
                Buffer        = new BufferUnorderedAccessView { FirstElement = 0, NumElements = ParticleCapacity },
            });

        _particleSrv = device.CreateShaderResourceView(_particleBuffer,
            new ShaderResourceViewDescription
            {
                ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Buffer,
                Format        = Format.Unknown,
                Buffer        = new BufferShaderResourceView { FirstElement = 0, NumElements = ParticleCapacity },
            });

        // A single-uint structured counter that the compute pass writes into; Update clears it
        // before each dispatch.
        _aliveCounterBuffer = device.CreateBuffer(new BufferDescription
        {
            ByteWidth           = sizeof(uint),
            BindFlags           = BindFlags.UnorderedAccess,
            Usage               = ResourceUsage.Default,
            CPUAccessFlags      = CpuAccessFlags.None,
            MiscFlags           = ResourceOptionFlags.BufferStructured,
            StructureByteStride = sizeof(uint),
        });
        _aliveCounterUav = device.CreateUnorderedAccessView(_aliveCounterBuffer,
            new UnorderedAccessViewDescription
            {
                ViewDimension = UnorderedAccessViewDimension.Buffer,
                Format        = Format.Unknown,
                Buffer        = new BufferUnorderedAccessView { FirstElement = 0, NumElements = 1 },
            });
        // Staging copies that let the CPU read the counter without stalling; see ReadAliveCount.
        for (int i = 0; i < _aliveStaging.Length; i++)
        {
            _aliveStaging[i] = device.CreateBuffer(new BufferDescription
            {
                ByteWidth      = sizeof(uint),
                BindFlags      = BindFlags.None,
                Usage          = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read,
            });
        }

        // Dynamic, so the CPU can rewrite the whole nozzle table each frame with WriteDiscard.
        _nozzleBuffer = device.CreateBuffer(new BufferDescription
        {
            ByteWidth           = NozzleStructSize * TotalNozzles,
            BindFlags           = BindFlags.ShaderResource,
            Usage               = ResourceUsage.Dynamic,
            CPUAccessFlags      = CpuAccessFlags.Write,
            MiscFlags           = ResourceOptionFlags.BufferStructured,
            StructureByteStride = NozzleStructSize,
        });

        _nozzleSrv = device.CreateShaderResourceView(_nozzleBuffer,
            new ShaderResourceViewDescription
            {
                ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Buffer,
                Format        = Format.Unknown,
                Buffer        = new BufferShaderResourceView { FirstElement = 0, NumElements = TotalNozzles },
            });

        // Dynamic list of nozzle indices, one for each particle spawned this frame.
        _spawnAssignmentBuffer = device.CreateBuffer(new BufferDescription
        {
            ByteWidth           = MaxSpawnPerFrame * sizeof(uint),
            BindFlags           = BindFlags.ShaderResource,
            Usage               = ResourceUsage.Dynamic,
            CPUAccessFlags      = CpuAccessFlags.Write,
            MiscFlags           = ResourceOptionFlags.BufferStructured,
            StructureByteStride = sizeof(uint),
        });

        _spawnAssignmentSrv = device.CreateShaderResourceView(_spawnAssignmentBuffer,
            new ShaderResourceViewDescription
            {
                ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Buffer,
                Format        = Format.Unknown,
                Buffer        = new BufferShaderResourceView { FirstElement = 0, NumElements = MaxSpawnPerFrame },
            });

        // 32 bytes: dt, gravity, spawn cursor, spawn count, active capacity, random seed and two
        // padding floats, written by UpdateSimParams.
        _simParamsBuffer = device.CreateBuffer(new BufferDescription
        {
            ByteWidth           = 32,
            BindFlags           = BindFlags.ConstantBuffer,
            Usage               = ResourceUsage.Dynamic,
            CPUAccessFlags      = CpuAccessFlags.Write,
            MiscFlags           = ResourceOptionFlags.None,
        });

        // 48 bytes of render constants, filled by UpdateRenderParams.
        _renderParamsBuffer = device.CreateBuffer(new BufferDescription
        {
            ByteWidth           = 48,
            BindFlags           = BindFlags.ConstantBuffer,
            Usage               = ResourceUsage.Dynamic,
            CPUAccessFlags      = CpuAccessFlags.Write,
            MiscFlags           = ResourceOptionFlags.None,
        });

        _moduleLightingBuffer = device.CreateBuffer(new BufferDescription
        {
            ByteWidth      = ModuleLightingBufferBytes,
            BindFlags      = BindFlags.ConstantBuffer,
            Usage          = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
            MiscFlags      = ResourceOptionFlags.None,
        });

        // Each layer buffer is created once with its code from LayerDrawOrder and never changes
        // afterwards.
        _layerParamsBuffers = new ID3D11Buffer?[LayerDrawOrder.Length];
        for (int i = 0; i < LayerDrawOrder.Length; i++)
        {
            _layerParamsBuffers[i] = device.CreateBuffer(
                new float[] { LayerDrawOrder[i], 0f, 0f, 0f },
                BindFlags.ConstantBuffer,
                ResourceUsage.Default);
        }

        byte[] computeCso = File.ReadAllBytes(Path.Combine(shaderDirectory, "ParticleUpdate.cso"));
        byte[] vertCso    = File.ReadAllBytes(Path.Combine(shaderDirectory, "ParticleRender.vs.cso"));
        byte[] pixelCso   = File.ReadAllBytes(Path.Combine(shaderDirectory, "ParticleRender.ps.cso"));

        _computeShader = device.CreateComputeShader(computeCso);
        _vertexShader  = device.CreateVertexShader(vertCso);
        _pixelShader   = device.CreatePixelShader(pixelCso);

        _rasterizerState = device.CreateRasterizerState(RasterizerDescription.CullNone);
        _depthStencilState = device.CreateDepthStencilState(DepthStencilDescription.None);

        // Colour uses SourceAlpha / InverseSourceAlpha blending and alpha uses One /
        // InverseSourceAlpha. The particle, warning and blur-composite draws share this state.
        BlendDescription blendState = default;
        blendState.RenderTarget[0] = new RenderTargetBlendDescription
        {
            BlendEnable           = true,
            SourceBlend           = Blend.SourceAlpha,
            DestinationBlend      = Blend.InverseSourceAlpha,
            BlendOperation        = BlendOperation.Add,
            SourceBlendAlpha      = Blend.One,
            DestinationBlendAlpha = Blend.InverseSourceAlpha,
            BlendOperationAlpha   = BlendOperation.Add,
            RenderTargetWriteMask = ColorWriteEnable.All,
        };
        _blendState = device.CreateBlendState(blendState);

        byte[] fullScreenVsCso = File.ReadAllBytes(Path.Combine(shaderDirectory, "PostProcess.vs.cso"));
        byte[] blurPsCso       = File.ReadAllBytes(Path.Combine(shaderDirectory, "PostProcess.blur.ps.cso"));
        byte[] compositePsCso  = File.ReadAllBytes(Path.Combine(shaderDirectory, "PostProcess.composite.ps.cso"));
        byte[] copyPsCso       = File.ReadAllBytes(Path.Combine(shaderDirectory, "PostProcess.copy.ps.cso"));

        _fullScreenVertexShader = device.CreateVertexShader(fullScreenVsCso);
        _blurPixelShader        = device.CreatePixelShader(blurPsCso);
        _compositePixelShader   = device.CreatePixelShader(compositePsCso);
        _copyPixelShader        = device.CreatePixelShader(copyPsCso);
        _linearClampSampler     = device.CreateSamplerState(SamplerDescription.LinearClamp);

        _warnVertexShader = device.CreateVertexShader(File.ReadAllBytes(Path.Combine(shaderDirectory, "ModuleWarning.vs.cso")));
        _warnPixelShader  = device.CreatePixelShader (File.ReadAllBytes(Path.Combine(shaderDirectory, "ModuleWarning.ps.cso")));
        // A 16-byte header plus 48 bytes (12 floats) per module, as written by DrawModuleWarnings.
        _warnParamsBuffer = device.CreateBuffer(new BufferDescription
        {
            ByteWidth      = 16 + PositionCount * 48,
            BindFlags      = BindFlags.ConstantBuffer,
            Usage          = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
        });

        // 48 bytes: texel size, direction, sigma, opacity, tint and intensity, as packed by
        // UpdateBlurParams.
        _blurParamsBuffer = device.CreateBuffer(new BufferDescription
        {
            ByteWidth      = 48,
            BindFlags      = BindFlags.ConstantBuffer,
            Usage          = ResourceUsage.Dynamic,
            CPUAccessFlags = CpuAccessFlags.Write,
        });
    }

    private ID3D11Texture2D?           _sceneTextureFull;
    private ID3D11RenderTargetView?    _sceneRtvFull;
    private ID3D11ShaderResourceView?  _sceneSrvFull;

    private ID3D11Texture2D?           _sceneTextureA;
    private ID3D11Texture2D?           _sceneTextureB;
    private ID3D11RenderTargetView?    _sceneRtvA;
    private ID3D11RenderTargetView?    _sceneRtvB;
    private ID3D11ShaderResourceView?  _sceneSrvA;
    private ID3D11ShaderResourceView?  _sceneSrvB;
    private int _offscreenWidth;
    private int _offscreenHeight;
    /// <summary>
    /// Blur targets are a quarter of the viewport in each dimension; 1920 × 1080 gives 480 × 270.
    /// </summary>
    private const int BlurDownscale = 4;

    /// <summary>
    /// Recreates the full-size scene target and the two quarter-size blur targets only when the
    /// viewport size changes. A zero or negative size leaves the existing targets untouched.
    /// </summary>
    private void EnsureOffscreenTargets(ID3D11Device device, int fullWidth, int fullHeight)
    {
        if (fullWidth <= 0 || fullHeight <= 0) return;
        if (_offscreenWidth == fullWidth && _offscreenHeight == fullHeight && _sceneTextureFull is not null) return;

        DisposeOffscreenTargets();

        _offscreenWidth = fullWidth;
        _offscreenHeight = fullHeight;

        int blurWidth = Math.Max(1, fullWidth / BlurDownscale);
        int blurHeight = Math.Max(1, fullHeight / BlurDownscale);

        (_sceneTextureFull, _sceneRtvFull, _sceneSrvFull) = CreateOffscreenTarget(device, fullWidth, fullHeight);
        (_sceneTextureA, _sceneRtvA, _sceneSrvA) = CreateOffscreenTarget(device, blurWidth, blurHeight);
        (_sceneTextureB, _sceneRtvB, _sceneSrvB) = CreateOffscreenTarget(device, blurWidth, blurHeight);
    }

    /// <summary>
    /// Creates a BGRA8 texture that serves both as a render target and as a shader input, with one
    /// view of each kind.
    /// </summary>
    private static (ID3D11Texture2D, ID3D11RenderTargetView, ID3D11ShaderResourceView) CreateOffscreenTarget(ID3D11Device device, int width, int height)
    {
        Texture2DDescription desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None,
        };
        ID3D11Texture2D texture = device.CreateTexture2D(ref desc);
        ID3D11RenderTargetView rtv = device.CreateRenderTargetView(texture);
        ID3D11ShaderResourceView srv = device.CreateShaderResourceView(texture);
        return (texture, rtv, srv);
    }

    /// <summary>
    /// Releases the blur targets and nulls them, so EnsureOffscreenTargets rebuilds them on the
    /// next use.
    /// </summary>
    private void DisposeOffscreenTargets()
    {
        _sceneRtvFull?.Dispose();    _sceneRtvFull = null;
        _sceneSrvFull?.Dispose();    _sceneSrvFull = null;
        _sceneTextureFull?.Dispose(); _sceneTextureFull = null;

        _sceneRtvA?.Dispose();    _sceneRtvA = null;
        _sceneRtvB?.Dispose();    _sceneRtvB = null;
        _sceneSrvA?.Dispose();    _sceneSrvA = null;
        _sceneSrvB?.Dispose();    _sceneSrvB = null;
        _sceneTextureA?.Dispose(); _sceneTextureA = null;
        _sceneTextureB?.Dispose(); _sceneTextureB = null;
    }

    /// <summary>
    /// Runs one frame, and the order of steps matters. The nozzle table and spawn list are built
    /// and the sim constants written before the dispatch. The spawn cursor advances only after its
    /// old value has gone to the shader. The UAV slots are unset before the particle buffer is read
    /// as an SRV for drawing.
    /// </summary>
    public void Update(ID3D11DeviceContext context, ID3D11RenderTargetView colorView, int viewportWidth, int viewportHeight, double dt)
    {
        // Local helper that reads the phase timer in milliseconds; every phase timing is a
        // difference of two readings.
        double UpdateTotalStartMs() => _phaseTimer.Elapsed.TotalMilliseconds;
        _phaseTimer.Restart();
        double updateTotalStart = UpdateTotalStartMs();
        // Cleared to transparent black every frame, since the particles are redrawn from GPU state
        // and nothing is kept in the target.
        context.ClearRenderTargetView(colorView, new Color4(0f, 0f, 0f, 0f));
        // Unloaded (LoadContent found no shaders): there are no buffers to simulate or draw with.
        if (_computeShader is null) return;
        // A quality change clears every particle and restarts the cursor, so no particle outlives
        // a switch to a new, possibly smaller, capacity.
        if (_qualityChanged)
        {
            _qualityChanged = false;
            context.ClearUnorderedAccessView(_particleUav!, new Int4(0, 0, 0, 0));
            _spawnCursor = 0;
        }

        double nozzleBuildStart = UpdateTotalStartMs();
        // With dt at or below zero nothing is rebuilt: the nozzle buffer keeps its last contents,
        // ramps and timers hold, and no particles spawn.
        uint spawnCount = dt > 0 ? BuildNozzlesAndSpawnAssignments(context, viewportWidth, viewportHeight, dt) : 0u;
        LastNozzleBuildMs = UpdateTotalStartMs() - nozzleBuildStart;
        UpdateSimParams(context, dt, spawnCount);
        // The cursor wraps within the active capacity; with capacity 36,000, cursor 30,000 and
        // 10,000 spawns it becomes 4,000.
        _spawnCursor = (_spawnCursor + spawnCount) % _activeCapacity;

        // The counter has to start at zero for each dispatch, because the compute pass adds into
        // it.
        context.ClearUnorderedAccessView(_aliveCounterUav!, new Int4(0, 0, 0, 0));

        context.CSSetShader(_computeShader);
        context.CSSetConstantBuffer(0, _simParamsBuffer);
        context.CSSetUnorderedAccessView(0, _particleUav!);
        context.CSSetUnorderedAccessView(1, _aliveCounterUav);
        context.CSSetShaderResource(1, _nozzleSrv);
        context.CSSetShaderResource(2, _spawnAssignmentSrv);
        // Groups of 256 particles, rounded up; 120,000 particles give 469 groups.
        uint groupCount = (_activeCapacity + 255) / 256;
        double computeDispatchStart = UpdateTotalStartMs();
        context.Dispatch(groupCount, 1, 1);
        // Unsetting the UAVs before drawing lets the same buffer bind as a shader resource without
        // a read/write conflict.
        context.CSUnsetUnorderedAccessView(0);
        context.CSUnsetUnorderedAccessView(1);
        ReadAliveCount(context);
        LastComputeDispatchMs = UpdateTotalStartMs() - computeDispatchStart;

        UpdateRenderParams(context, viewportWidth, viewportHeight);

        // Blur path: draw the particles into the full-size target, copy it down to quarter size in
        // A, blur horizontally into B and vertically back into A, then blend A onto the output
        // before the sharp particles are drawn over it.
        if (MistBlurEnabled)
        {
            using ID3D11Device device = context.Device;
            EnsureOffscreenTargets(device, viewportWidth, viewportHeight);
            int blurWidth = Math.Max(1, viewportWidth / BlurDownscale);
            int blurHeight = Math.Max(1, viewportHeight / BlurDownscale);

            context.OMSetRenderTargets(_sceneRtvFull!);
            context.ClearRenderTargetView(_sceneRtvFull!, new Color4(0f, 0f, 0f, 0f));
            DrawParticles(context);

            // Copy pass: the texel size comes from the full-size source, and the sigma slot
            // carries the downscale factor.
            UpdateBlurParams(context, viewportWidth, viewportHeight, BlurDownscale, 0f, 0f, 1f, 1f, 1f, 1f);
            context.RSSetViewport(0f, 0f, blurWidth, blurHeight, 0f, 1f);
            context.OMSetRenderTargets(_sceneRtvA!);
            DrawFullScreenPass(context, _sceneSrvFull!, _copyPixelShader!, null);

            // Direction (1, 0) and then (0, 1) split the blur into two one-dimensional passes.
            UpdateBlurParams(context, blurWidth, blurHeight, MistBlurAmount, 1f, 0f, 1f, 1f, 1f, 1f);
            context.OMSetRenderTargets(_sceneRtvB!);
            DrawFullScreenPass(context, _sceneSrvA!, _blurPixelShader!, null);
            UpdateBlurParams(context, blurWidth, blurHeight, MistBlurAmount, 0f, 1f, 1f, 1f, 1f, 1f);
            context.OMSetRenderTargets(_sceneRtvA!);
            DrawFullScreenPass(context, _sceneSrvB!, _blurPixelShader!, null);

            // Restores the full viewport for the composite and for the final particle and warning
            // draws.
            context.RSSetViewport(0f, 0f, viewportWidth, viewportHeight, 0f, 1f);
            context.OMSetRenderTargets(colorView);
            UpdateBlurParams(context, viewportWidth, viewportHeight, 0f, 0f, 0f, MistBlurFeathering, MistBlurTintR, MistBlurTintG, MistBlurTintB, MistBlurIntensity);
            DrawFullScreenPass(context, _sceneSrvA!, _compositePixelShader!, _blendState);
        }

        // Particles are drawn onto the output every frame, over the blur composite when it is on.
        context.OMSetRenderTargets(colorView);
        double particleDrawStart = UpdateTotalStartMs();
        DrawParticles(context);
        LastParticleDrawMs = UpdateTotalStartMs() - particleDrawStart;

        double warningsDrawStart = UpdateTotalStartMs();
        DrawModuleWarnings(context, viewportWidth, viewportHeight);
        LastWarningsDrawMs = UpdateTotalStartMs() - warningsDrawStart;

        LastUpdateTotalMs = UpdateTotalStartMs() - updateTotalStart;
    }

    /// <summary>
    /// Candelabra geometry: the base spacing between the five nozzles of a side and the gap between
    /// each side and the ring span. The group A and B extras are added to both.
    /// </summary>
    public const float CandelabraBaseNozzleSpacing = 2.0f;
    public const float CandelabraBaseMirrorGap     = 18f;
    public float CandelabraSeparationExtra     { get; set; } = 1.5399637479991445f;
    public float CandelabraSeparationExtraB    { get; set; } = 1.5399637479991445f;
    public float CandelabraMirrorGapExtra      { get; set; } = -14.414842219354544f;
    public float CandelabraMirrorGapExtraB     { get; set; } = -14.414842219354544f;
    public float[] CandelabraTilt              { get; } = (float[])CandelabraBaseTiltDegrees.Clone();
    public float[] CandelabraTiltB             { get; } = (float[])CandelabraBaseTiltDegrees.Clone();
    /// <summary>
    /// Per-nozzle candelabra tables with 5 entries for groups A and B; index 0 is the outermost
    /// nozzle of a side.
    /// </summary>
    public float[] CandelabraMistCutoff        { get; } = new float[] { 0.32196959852956705f, 0.25993586342271607f, 0.20496022634790862f, 0.15779327175081885f, 0.2331817448788777f };
    public float[] CandelabraMistCutoffB       { get; } = new float[] { 0.32196959852956705f, 0.25993586342271607f, 0.20496022634790862f, 0.15779327175081885f, 0.2331817448788777f };
    public float[] CandelabraLengthScale       { get; } = new float[] { 0.7172389551194564f, 0.7659924643729931f, 0.7710141044291008f, 1.0f, 0.9718789530984823f };
    public float[] CandelabraLengthScaleB      { get; } = new float[] { 0.7172389551194564f, 0.7659924643729931f, 0.7710141044291008f, 1.0f, 0.9718789530984823f };
    public float CandelabraThicknessScale      { get; set; } = 1f;
    public float[] CandelabraFeather           { get; } = new float[] { 0.15922025846674836f, 0.10729532298665366f, 0.25292232910765905f, 0.1351513365101109f, 0.05f };
    public float[] CandelabraFeatherB          { get; } = new float[] { 0.15922025846674836f, 0.10729532298665366f, 0.25292232910765905f, 0.1351513365101109f, 0.05f };
    /// <summary>
    /// Unscaled height per candelabra nozzle; index 0, the outermost, is the tallest.
    /// </summary>
    public static readonly float[] CandelabraHeight = { 235f, 212f, 186f, 166f, 133f };
    private static readonly float[] CandelabraBaseTiltDegrees = { 16.34816562155962f, 24.15343933870242f, 27.1407425687049f, 37.81796612153418f, 42.401030423470154f };
    private const int CandelabraSideCount = 5;

    /// <summary>
    /// Multiplies StrokeWidth to give the particle size sent to the render shaders.
    /// </summary>
    public float ParticleSizeScale { get; set; } = 1.2640256335752196f;

    /// <summary>
    /// Spawn density fraction and particle capacity for each quality setting, indexed by the enum's
    /// numeric value.
    /// </summary>
    private static readonly (float Fraction, uint Capacity)[] QualityTable = {
        (1.0f, 120_000u),
        (0.7f, 84_000u),
        (0.5f, 60_000u),
        (0.3f, 36_000u),
    };
    public float SpawnDensityScale { get; set; } = 1.0576929332920194f;
    /// <summary>
    /// Spawn rates scale with both the user density and the quality fraction; at the 0.3 quality
    /// row the default 1.0577 becomes about 0.317.
    /// </summary>
    private float EffectiveSpawnDensity => SpawnDensityScale * _qualityDensity;

    /// <summary>
    /// Setting a new quality swaps density and capacity together and flags Update to clear the
    /// particles.
    /// </summary>
    public SimulatorQuality Quality
    {
        get => _quality;
        set
        {
            if (_quality == value) return;
            _quality = value;
            var (frac, cap) = QualityTable[(int)value];
            _qualityDensity = frac;
            _activeCapacity = cap;
            _qualityChanged = true;
        }
    }

    /// <summary>
    /// Next particle slot to overwrite; new particles are written in a ring starting from here.
    /// </summary>
    private uint _spawnCursor;
    /// <summary>
    /// Incremented by one each frame and passed to the shader as a seed.
    /// </summary>
    private float _randomSeedAccumulator;
    private float _helixRotationPhase;
    /// <summary>
    /// Writes the full nozzle table for the frame and returns how many particles to spawn. Nozzles
    /// are emitted in a fixed order: rings, sweep and candelabra for each position, then bazooka,
    /// helix, doves, peacock, spout, the wave row and the advanced sweep. EmitNozzle also turns
    /// each rate into whole spawns and appends their nozzle index to the list, which is uploaded
    /// last.
    /// </summary>
    private unsafe uint BuildNozzlesAndSpawnAssignments(ID3D11DeviceContext context, int viewportWidth, int viewportHeight, double dt)
    {
        // Stage origin: the horizontal centre with its offset, and a baseline 35 px above the
        // bottom; 1920 × 1080 gives (919.2, 1048.2).
        float centerX = viewportWidth / 2f + CenterXOffset;
        float centerY = viewportHeight - BaselineMarginPx + BaselineYOffset;

        // WriteDiscard hands out fresh memory, so each nozzle the shader reads this frame has to
        // be written below.
        MappedSubresource nozzleMap = context.Map(_nozzleBuffer!, 0, MapMode.WriteDiscard, MapFlags.None);
        float* np = (float*)nozzleMap.DataPointer;
        int nozzleIndex = 0;
        uint totalSpawn = 0;

        // Entering oscillation resets the clock and cancels any return; leaving it starts a return
        // to centre from the last raw value.
        bool isEdgeToEdge = SweepEdgeToEdgeSecondsLong > 1e-3f;
        if (isEdgeToEdge && !_sweepWasActive) { _sweepActiveTime = 0f; _sweepReturning = false; }
        else if (!isEdgeToEdge && _sweepWasActive) { _sweepReturning = true; _sweepReturnStartRaw = _sweepLastRaw; _sweepActiveTime = 0f; }
        _sweepWasActive = isEdgeToEdge;

        float sweepAmpDegrees = SweepAmplitudeDegrees * (MathF.PI / 180f);
        // Sweep timing stretches with the ratio of the amplitudes; with the defaults the seek
        // takes 1.579 s.
        float sweepPeriodScale = SweepAmplitudeDegreesLong > 1e-3f
            ? SweepAmplitudeDegrees / SweepAmplitudeDegreesLong
            : 1f;
        float seekDurationSeconds = SweepSeekSecondsLong * sweepPeriodScale;

        // Raw sweep position in −1..1: a quarter-sine rise from 0 to 1 during the seek, then a
        // cosine that swings from 1 to −1 and back, taking edgeToEdgeSeconds per pass. A zero edge
        // time holds at 1.
        static float ComputeSweepMotionRaw(float activeSeconds, float seekSeconds, float edgeToEdgeSeconds)
        {
            if (activeSeconds < seekSeconds)
            {
                float t = seekSeconds > 1e-4f ? Math.Clamp(activeSeconds / seekSeconds, 0f, 1f) : 1f;
                return MathF.Sin(t * MathF.PI / 2f);
            }
            if (edgeToEdgeSeconds <= 1e-4f) return 1f;
            float secondsSinceSeek = activeSeconds - seekSeconds;
            return MathF.Cos(MathF.PI * secondsSinceSeek / edgeToEdgeSeconds);
        }

        float raw;
        if (isEdgeToEdge)
        {
            _sweepActiveTime += (float)dt;
            float sweepPeriodEffective = SweepEdgeToEdgeSecondsLong * sweepPeriodScale;
            raw = ComputeSweepMotionRaw(_sweepActiveTime, seekDurationSeconds, sweepPeriodEffective);
        }
        else if (_sweepReturning)
        {
            _sweepActiveTime += (float)dt;
            // Return time scales with the distance from centre; from raw 0.5 with a 1.579 s seek
            // it takes about 0.79 s.
            float returnDur = seekDurationSeconds * MathF.Abs(_sweepReturnStartRaw);
            // A return with zero length, or one whose time has run out, ends at centre.
            if (returnDur <= 1e-4f || _sweepActiveTime >= returnDur) { raw = 0f; _sweepReturning = false; }
            else
            {
                float t = _sweepActiveTime / returnDur;
                raw = _sweepReturnStartRaw * MathF.Cos(t * MathF.PI / 2f);
            }
        }
        else raw = 0f;
        _sweepLastRaw = raw;

        // Tilt in radians for each side; raw 1 gives 15° with the default amplitude.
        float leftAngle = sweepAmpDegrees * raw;
        float rightAngle = sweepAmpDegrees * (SweepOpposing ? -raw : raw);

        // The left nozzle takes its direction from rightAngle and the right from leftAngle. Cosine
        // is even, so both dirY values are equal, and only the sign of dirX differs when the sweep
        // is opposing.
        float sweepLeftDirY = MathF.Cos(rightAngle);
        float sweepRightDirY = MathF.Cos(leftAngle);
        float sweepLeftDirX = MathF.Sin(rightAngle);
        float sweepRightDirX = MathF.Sin(leftAngle);

        // The ramps advance every frame whether or not ShowRings is set, so switching rings on
        // shows the level already reached.
        float ring1LevelRaw = _ring1RampA.Advance((float)dt, Math.Clamp(Ring1Level, 0f, 5f), Ring1RiseSeconds, Ring1FallSeconds);
        float ring1LevelBRaw = _ring1RampB.Advance((float)dt, Math.Clamp(Ring1LevelB, 0f, 5f), Ring1RiseSeconds, Ring1FallSeconds);
        float ring3LevelRaw = _ring3RampA.Advance((float)dt, Math.Clamp(Ring3Level, 0f, 5f), Ring3RiseSeconds, Ring3FallSeconds);
        float ring3LevelBRaw = _ring3RampB.Advance((float)dt, Math.Clamp(Ring3LevelB, 0f, 5f), Ring3RiseSeconds, Ring3FallSeconds);
        float ring4LevelRaw = _ring4RampA.Advance((float)dt, Math.Clamp(Ring4Level, 0f, 5f), Ring4RiseSeconds, Ring4FallSeconds);
        float ring4LevelBRaw = _ring4RampB.Advance((float)dt, Math.Clamp(Ring4LevelB, 0f, 5f), Ring4RiseSeconds, Ring4FallSeconds);
        float ring5LevelRaw = _ring5RampA.Advance((float)dt, Math.Clamp(Ring5Level, 0f, 5f), Ring5RiseSeconds, Ring5FallSeconds);
        float ring5LevelBRaw = _ring5RampB.Advance((float)dt, Math.Clamp(Ring5LevelB, 0f, 5f), Ring5RiseSeconds, Ring5FallSeconds);
        float sweepLevelRaw = _sweepRampA.Advance((float)dt, Math.Clamp(SweepLevel, 0f, 5f), SweepRiseSeconds, SweepFallSeconds);
        float sweepLevelBRaw = _sweepRampB.Advance((float)dt, Math.Clamp(SweepLevelB, 0f, 5f), SweepRiseSeconds, SweepFallSeconds);
        float candelabraLevelRaw = _candelabraRampA.Advance((float)dt, Math.Clamp(CandelabraLevel, 0f, 5f), CandelabraRiseSeconds, CandelabraFallSeconds);
        float candelabraLevelBRaw = _candelabraRampB.Advance((float)dt, Math.Clamp(CandelabraLevelB, 0f, 5f), CandelabraRiseSeconds, CandelabraFallSeconds);

        // Even positions are group A and odd positions group B, and each position takes its
        // group's counts, levels and tables.
        for (int position = 0; position < 7; position++)
        {
            bool isGroupA = IsGroupAPosition(position);
            float posX = centerX + PositionOffsetX[position];
            float[] ls = isGroupA ? RingLengthScale : RingLengthScaleB;
            float ringVar = isGroupA ? RingHeightVariance : RingHeightVarianceB;

            // Half of the Ring1 span at this position; 16 streams at 5.127 spacing give 15 × 5.127
            // / 2 ≈ 38.45 px. The sweep and candelabra nozzles sit outside it.
            float ringSpacingHalf = ((isGroupA ? Ring1Count : Ring1CountB) - 1) * RingSpacing * RingSpacingMultiplier[0] / 2f;

            for (int ringIdx = 0; ringIdx < 4; ringIdx++)
            {
                int side = isGroupA
                    ? (ringIdx == 0 ? Ring1Count : ringIdx == 1 ? Ring3Count : ringIdx == 2 ? Ring4Count : Ring5Count)
                    : (ringIdx == 0 ? Ring1CountB : ringIdx == 1 ? Ring3CountB : ringIdx == 2 ? Ring4CountB : Ring5CountB);
                float lr = isGroupA
                    ? (ringIdx == 0 ? ring1LevelRaw : ringIdx == 1 ? ring3LevelRaw : ringIdx == 2 ? ring4LevelRaw : ring5LevelRaw)
                    : (ringIdx == 0 ? ring1LevelBRaw : ringIdx == 1 ? ring3LevelBRaw : ringIdx == 2 ? ring4LevelBRaw : ring5LevelBRaw);

                // Level fraction from 0 to 1, and zero whenever ShowRings is off.
                float level = ShowRings ? Math.Clamp(lr, 0f, 5f) / 5f : 0f;
                // Peak height; Ring1 of group A at full level gives 1 × 100 × 1.648 × 1 × 1 =
                // 164.8 px before jitter.
                float heightModifier = level * RingBaseMaxHeight[ringIdx]
                    * ls[ringIdx] * RingMasterScale[ringIdx] * GroupsMasterScale;

                // At full level and density 1 each Ring1 stream spawns 150 × 0.6 = 90 particles
                // per second.
                float spawnRate = 150f * RingSpawnMultiplier[ringIdx]
                    * level * EffectiveSpawnDensity;

                float spacing = RingSpacing * RingSpacingMultiplier[ringIdx];
                // Streams are centred on the position; with zero streams the loop emits nothing
                // and the table gets shorter.
                float totalSpan = (side - 1) * spacing;
                float ringStartX = posX - totalSpan / 2f;

                for (int j = 0; j < side; j++)
                {
                    float h = ringIdx != 3 && ringVar > 0f
                        ? heightModifier * (1f + NozzleHeightJitter(ringIdx, j, ringVar))
                        : heightModifier;
                    EmitNozzle(ringStartX + j * spacing, centerY, 0f, -1f,
                        h, spawnRate, NoMistCutoff, 0.5f, 3f,
                        thicknessScale: RingThicknessScale[ringIdx]);
                }
            }

            float posRaw = isGroupA ? sweepLevelRaw : sweepLevelBRaw;
            float sweepLs = isGroupA ? SweepLengthScale : SweepLengthScaleB;
            float sweepEdge = isGroupA ? SweepEdgeOffsetPx : SweepEdgeOffsetPxB;
            // The sweep does not depend on ShowRings; its level is clamped and turned into a 0–1
            // fraction.
            var cappedLevel = Math.Clamp(posRaw, 0f, 5f) / 5f;

            // Sweep height before the tilt correction; full level with the defaults gives 150 ×
            // 1.3079 × 0.969 ≈ 190 px.
            float sweepP = cappedLevel * 150f * sweepLs * SweepMasterScale * GroupsMasterScale;
            float sweepSpawn = 150f * cappedLevel * EffectiveSpawnDensity * SweepSpawnRateMultiplier;

            float sweepOffsetX = ringSpacingHalf + sweepEdge;
            float s = sweepP;
            // Dividing by cos² raises the launch speed by 1/cos, so the velocity's vertical
            // component equals that of an upright jet of height s. At 15°, 150 px becomes about
            // 160.8 px.
            float peakApexCos = sweepLeftDirY > 1e-3f ? s / (sweepLeftDirY * sweepLeftDirY) : s;
            float peakApexCosRight = sweepRightDirY > 1e-3f ? s / (sweepRightDirY * sweepRightDirY) : s;
            // Mist life is launch speed over gravity, times the scale; 150 px gives sqrt(1.414 ×
            // 1800 × 150) ≈ 618, and 618 / 1800 ≈ 0.343 s, × 1.251 ≈ 0.429 s.
            float sweepMistLife = MathF.Sqrt(MathF.Sqrt(2f) * 1800f * MathF.Max(0f, s)) / 1800f * SweepMistLifeScale;
            float sweepEdgeTime = SweepEdgeToEdgeSecondsLong * sweepPeriodScale;
            // Cast-off stretches with the sweep period against the 4.2 s reference; 7.319 × 1.579
            // / 4.2 ≈ 2.75 s with the defaults.
            float sweepMistCastOffScaled = SweepMistCastOffSeconds * (sweepEdgeTime / SweepMistReferenceEdgeToEdgeSeconds);
            EmitNozzle(posX - sweepOffsetX, centerY, sweepLeftDirX, -sweepLeftDirY, peakApexCos, sweepSpawn, sweepMistLife, sweepMistCastOffScaled, 1f, thicknessScale: SweepThicknessScale, jitterScale: SweepJitterScale);
            EmitNozzle(posX + sweepOffsetX, centerY, sweepRightDirX, -sweepRightDirY, peakApexCosRight, sweepSpawn, sweepMistLife, sweepMistCastOffScaled, 1f, thicknessScale: SweepThicknessScale, jitterScale: SweepJitterScale);

            float[] cs = isGroupA ? CandelabraLengthScale : CandelabraLengthScaleB;
            float[] ct = isGroupA ? CandelabraTilt : CandelabraTiltB;
            float[] cmc = isGroupA ? CandelabraMistCutoff : CandelabraMistCutoffB;
            float[] cf = isGroupA ? CandelabraFeather : CandelabraFeatherB;
            float csep = isGroupA ? CandelabraSeparationExtra : CandelabraSeparationExtraB;
            float cmgExtra = isGroupA ? CandelabraMirrorGapExtra : CandelabraMirrorGapExtraB;
            float candelabraLevelRaw_ = isGroupA ? candelabraLevelRaw : candelabraLevelBRaw;
            float mg = CandelabraBaseMirrorGap + cmgExtra;
            // Each side starts outside the ring span by the mirror gap (18 − 14.41 ≈ 3.59 px by
            // default) and steps inward with i.
            float leftStartX = posX - ringSpacingHalf - mg;
            float rightStartX = posX + ringSpacingHalf + mg;
            float candelabraLevel = Math.Clamp(candelabraLevelRaw_, 0f, 5f) / 5f;

            float nozzleSep = CandelabraBaseNozzleSpacing + csep;
            for (int i = 0; i < CandelabraSideCount; i++)
            {
                float mh = CandelabraHeight[i] * cs[i] * CandelabraMasterScale * GroupsMasterScale;
                float ch = candelabraLevel * mh;
                float cr = 150f * candelabraLevel * EffectiveSpawnDensity;
                float tA = ct[i] * MathF.PI / 180f;
                float cdx = MathF.Sin(tA), cdy = -MathF.Cos(tA);
                // Each nozzle further in sits 1 px lower.
                float cny = centerY + i * 1f;
                float cm = cmc[i], cfe = cf[i];
                EmitNozzle(leftStartX + i * nozzleSep, cny, cdx, cdy, ch, cr, cm, cfe, 0f, thicknessScale: CandelabraThicknessScale);
                // The right side mirrors the left: it starts on the other side, steps toward the
                // centre and negates the horizontal direction.
                EmitNozzle(rightStartX - i * nozzleSep, cny, -cdx, cdy, ch, cr, cm, cfe, 0f, thicknessScale: CandelabraThicknessScale);
            }
        }

        // The bazooka height follows the ramped level, but its spawn rate is full whenever the
        // level is above 0.001 and does not scale with it.
        float bazRaw = _bazookaRamp.Advance((float)dt, Math.Clamp(BazookaLevel, 0f, 5f), BazookaRiseSeconds, BazookaFallSeconds);
        float bazLevel = bazRaw / 5f;
        float bazH = bazLevel * BazookaBaseMaxHeight * BazookaLengthScale;
        float bazPps = bazLevel > 1e-3f ? BazookaBasePps * EffectiveSpawnDensity * BazookaSpawnRateMultiplier : 0f;
        float bazAngRad = Math.Clamp(BazookaAngleDegrees, 0f, 89f) * MathF.PI / 180f;
        float bazCosA = MathF.Cos(bazAngRad);
        // The same 1/cos² lift as the sweep; at 30° and full level, 0.75 × 530 = 397.5 becomes
        // 530.
        float bazPeakCos = bazCosA > 1e-3f ? bazH / (bazCosA * bazCosA) : bazH;
        float bazHalf = BazookaSpacing / 2f;
        float bazDirX = MathF.Sin(bazAngRad) * BazookaDistanceScale;
        float bazCenterX = centerX + BazookaOffsetX;
        float bazOriginY = centerY + BazookaOffsetY;
        // The left jet aims right and the right jet aims left, across the centre; both are drawn
        // in layer 7 with the bazooka mask.
        EmitNozzle(bazCenterX - bazHalf, bazOriginY, bazDirX, -bazCosA, bazPeakCos, bazPps, BazookaLifeSeconds, BazookaLifeFeatherSeconds, 7f, maskRadiusX: BazookaMaskRadiusX, maskFeather: BazookaMaskFeatherPx, thicknessScale: BazookaThicknessScale, jitterScale: BazookaJitterScale, gravityScale: BazookaGravityScale);
        EmitNozzle(bazCenterX + bazHalf, bazOriginY, -bazDirX, -bazCosA, bazPeakCos, bazPps, BazookaLifeSeconds, BazookaLifeFeatherSeconds, 7f, maskRadiusX: BazookaMaskRadiusX, maskFeather: BazookaMaskFeatherPx, thicknessScale: BazookaThicknessScale, jitterScale: BazookaJitterScale, gravityScale: BazookaGravityScale);

        // Spin-down starts only on the frame the helix switches off while the spout is running.
        // The raw HelixLevel is tested, not the eased one.
        bool helixIsOn = HelixLevel > 0f;
        if (_helixWasOn && !helixIsOn && SpoutLevel > 0f)
        {
            _helixSpinDownActive = true;
            _helixSpinDownElapsed = 0f;
            _helixSpinDownStartSpeedRps = HelixRotationSpeedRps;
            _helixSpinDownNextBreak = 0;
        }
        // Turning the helix back on cancels a spin-down in progress.
        if (helixIsOn) _helixSpinDownActive = false;
        _helixWasOn = helixIsOn;

        float effectiveHelixSpeedRps = HelixRotationSpeedRps;
        if (_helixSpinDownActive)
        {
            _helixSpinDownElapsed += (float)dt;
            float t = Math.Clamp(_helixSpinDownElapsed / HelixSpinDownSeconds, 0f, 1f);
            // Speed falls linearly to zero over HelixSpinDownSeconds.
            effectiveHelixSpeedRps = _helixSpinDownStartSpeedRps * (1f - t);
            // Several break points passed in one long frame collapse into a single restarted
            // break.
            while (_helixSpinDownNextBreak < HelixSpinDownBreakFractions.Length &&
                   _helixSpinDownElapsed >= HelixSpinDownBreakFractions[_helixSpinDownNextBreak] * HelixSpinDownSeconds)
            {
                _spoutBreakActive = true;
                _spoutBreakElapsed = 0f;
                _helixSpinDownNextBreak++;
            }
            if (t >= 1f) _helixSpinDownActive = false;
        }

        // The phase accumulates in radians from revolutions per second.
        _helixRotationPhase += effectiveHelixSpeedRps * (float)dt * 2f * MathF.PI;
        float helixLevelRaw = _helixRamp.Advance((float)dt, Math.Clamp(HelixLevel, 0f, 5f), HelixRiseSeconds, HelixFallSeconds);
        float helixLevel = helixLevelRaw / 5f;
        float helixH = helixLevel * HelixBaseMaxHeight * HelixLengthScale;
        // The helix spawns 400 per second in total at full level, split over the four jets.
        float helixPps = HelixBasePps * helixLevel * EffectiveSpawnDensity / HelixCount;
        for (int i = 0; i < HelixCount; i++)
        {
            // Jets are spaced 90° apart on the circle; the first two take the left light and the
            // last two the right.
            float angle = (i / (float)HelixCount) * 2f * MathF.PI + _helixRotationPhase;
            float ox = centerX + HelixOffsetX + HelixRadius * MathF.Cos(angle);
            float lightIdx = i < (HelixCount / 2)
                ? (SpoutHelixLeftHasOwnColor  ? LightSourceSpoutHelixLeft  : NoLightSource)
                : (SpoutHelixRightHasOwnColor ? LightSourceSpoutHelixRight : NoLightSource);
            EmitNozzle(ox, centerY + HelixOffsetY, 0f, -1f, helixH, helixPps, NoMistCutoff, 0.5f, 4f, thicknessScale: HelixThicknessScale, lightSourceIndex: lightIdx);
        }

        float dovesLevelRaw = _dovesRamp.Advance((float)dt, Math.Clamp(DovesLevel, 0f, 5f), DovesRiseSeconds, DovesFallSeconds);
        float dovesLevel = dovesLevelRaw / 5f;
        float dovesH = dovesLevel * DovesBaseMaxHeight * DovesLengthScale;
        // 800 per second at full level, shared by all 14 dove nozzles.
        float dovesPer = DovesBasePps * dovesLevel * EffectiveSpawnDensity / DovesCount;
        float dovesHalfGap = DovesSpacing / 2f;
        float dovesHalfAngle = DovesFanAngleDegrees / 2f * MathF.PI / 180f;
        // Dove nozzles sit 5 px above the baseline, since screen y grows downward.
        float dovesOriginY = centerY - 5f + DovesOffsetY;
        // Launch speed of the fan jets at height dovesH, used for their mist life.
        float peakTanCast = MathF.Sqrt(MathF.Sqrt(2f) * 1800f * MathF.Max(0f, dovesH));

        for (int unit = 0; unit < DovesUnits; unit++)
        {
            float lightIdx = unit == 0
                ? (DoveHasOwnColor      ? LightSourceDove      : NoLightSource)
                : (DoveRightHasOwnColor ? LightSourceDoveRight : NoLightSource);

            if (DovesAreCyclones)
            {
                _dovesRotationPhase[unit] += DovesRotationSpeedRps * CycloneSpinMultiplier * (float)dt * 2f * MathF.PI;
                float cycloneCenterX = unit == 0 ? centerX + DovesOffsetX - dovesHalfGap : centerX + DovesOffsetX + dovesHalfGap;
                float basePeakHeight = RingBaseMaxHeight[3] * RingLengthScale[3] * RingMasterScale[3] * GroupsMasterScale;
                float outerTiltRad = CycloneOuterTiltDegrees * MathF.PI / 180f;
                // Cyclone unit: nozzle 0 is the vertical centre jet, nozzles 1–4 are tilted jets
                // 90° apart that turn with the phase, and nozzles 5–6 emit nothing.
                for (int n = 0; n < 7; n++)
                {
                    // Zero height and zero rate keep seven slots per unit, as in fan mode, so the
                    // indices and spawn accumulators of later nozzles stay put when the mode
                    // changes.
                    if (n >= 5)
                    {
                        EmitNozzle(cycloneCenterX, dovesOriginY, 0f, -1f, 0f, 0f, 0f, DovesCastOffSeconds, 2f, thicknessScale: DovesThicknessScale, lightSourceIndex: lightIdx);
                        continue;
                    }

                    float nzX = cycloneCenterX;
                    float coneDirX = 0f, coneDirY = -1f;
                    // Cyclone height follows the group-A Ring5 peak scaled by
                    // CycloneLevelHeightScale; the outer jets get 80% of it.
                    float nozzleHeight = dovesLevel * basePeakHeight * CycloneLevelHeightScale;

                    if (n > 0)
                    {
                        float nozzleAngle = _dovesRotationPhase[unit] + (n - 1) * MathF.PI / 2f;
                        coneDirX = MathF.Sin(outerTiltRad) * MathF.Cos(nozzleAngle);
                        coneDirY = -MathF.Cos(outerTiltRad);
                        // The horizontal part of the tilt and the nozzle x both follow cos(angle),
                        // so each outer jet swings across the centre as it turns.
                        nzX = cycloneCenterX + CycloneNozzleRadiusPx * MathF.Cos(nozzleAngle);
                        nozzleHeight *= CycloneOuterHeightFraction;
                    }

                    float peakTanH = MathF.Sqrt(MathF.Sqrt(2f) * 1800f * MathF.Max(0f, nozzleHeight));
                    float speed = MathF.Abs(coneDirY * peakTanH);
                    // Mist life grows with the vertical launch speed; for a 100 px centre jet,
                    // speed ≈ 504.5 gives (0.561 + 0.15) × 0.545 ≈ 0.388 s before the cast-off is
                    // subtracted.
                    float mistLife = (speed / 1800f * 2f + 0.15f) * DovesLifeScale;
                    float lifeAfterFeedOff = MathF.Max(0f, mistLife - DovesCastOffSeconds);
                    float nozzleThickness = DovesThicknessScale * CycloneThicknessMultiplier * (n == 0 ? CycloneCenterThicknessMultiplier : 1f);
                    EmitNozzle(nzX, dovesOriginY, coneDirX, coneDirY,
                              nozzleHeight, dovesPer * CycloneSpawnMultiplier, lifeAfterFeedOff, DovesCastOffSeconds, 2f,
                              thicknessScale: nozzleThickness,
                              lightSourceIndex: lightIdx);
                }
                continue;
            }

            // Below full level the fan snaps to the nearest multiple of π, so cos(phase) is ±1 and
            // the fan shows at full width. Only a target of about 5 makes it rotate.
            if (DovesLevel < 4.999f)
            {
                _dovesRotationPhase[unit] = MathF.Round(_dovesRotationPhase[unit] / MathF.PI) * MathF.PI;
            }
            else
            {
                float unitSpeed = unit == DoveSpazUnitIndex
                    ? (DoveSpazFast ? DovesRotationSpeedRps * DoveSpazFastMultiplier : 0f)
                    : DovesRotationSpeedRps;
                _dovesRotationPhase[unit] += unitSpeed * (float)dt * 2f * MathF.PI;
            }
            // r scales the fan's horizontal spread, so a turning fan narrows to a vertical line
            // and widens again.
            float r = MathF.Cos(_dovesRotationPhase[unit]);
            float unitCenterX = unit == 0 ? centerX + DovesOffsetX - dovesHalfGap : centerX + DovesOffsetX + dovesHalfGap;

            for (int n = 0; n < 7; n++)
            {
                float nzX = unitCenterX;
                // Seven directions spaced evenly across the fan; at 37.93° the step is about
                // 6.32°.
                float fanAngle = -dovesHalfAngle + n * (2f * dovesHalfAngle) / 6f;
                float coneDirX = MathF.Sin(fanAngle) * r;
                float coneDirY = -MathF.Cos(fanAngle);
                float speed = MathF.Abs(coneDirY * peakTanCast);
                // At full level the centre fan jet has height 172.8 and speed 663.2, giving a life
                // of (0.737 + 0.15) × 0.5453 ≈ 0.484 s, or 0.366 s after the 0.117 s cast-off.
                float mistLife = (speed / 1800f * 2f + 0.15f) * DovesLifeScale;
                float lifeAfterFeedOff = MathF.Max(0f, mistLife - DovesCastOffSeconds);
                EmitNozzle(nzX, dovesOriginY, coneDirX, coneDirY,
                          dovesH, dovesPer, lifeAfterFeedOff, DovesCastOffSeconds, 2f,
                          thicknessScale: DovesThicknessScale,
                          lightSourceIndex: lightIdx);
            }
        }

        float peacRaw = _peacockRamp.Advance((float)dt, Math.Clamp(PeacockLevel, 0f, 5f), PeacockRiseSeconds, PeacockFallSeconds);
        float peacLevel = peacRaw / 5f;
        // 1200 per second at full level, shared by the 13 nozzles.
        float peacPer = PeacockBasePps * peacLevel * EffectiveSpawnDensity / PeacockCount;

        // A single own-coloured peacock light is enough to give every peacock nozzle the peacock
        // light code.
        bool anyPeacockLightHasOwn = Array.IndexOf(PeacockLightHasOwnColor, true) >= 0;

        // The arc is centred on 90°; a 150° span runs from 15° to 165°.
        float fanStart = 90f - PeacockArcSpanDegrees / 2f;
        float fanEnd = 90f + PeacockArcSpanDegrees / 2f;
        for (int i = 0; i < PeacockCount; i++)
        {
            // i / 12 spreads the 13 nozzles over the arc in 12.5° steps, from 165° at i = 0 down
            // to 15°. The y position subtracts the sine because screen y grows downward.
            float t = i / 12f;
            float angDeg = fanEnd - t * (fanEnd - fanStart);
            float angRad = angDeg * (MathF.PI / 180f);
            float nzX = centerX + PeacockOffsetX + PeacockArcRadius * MathF.Cos(angRad);
            float nzY = centerY + PeacockOffsetY - PeacockArcRadius * MathF.Sin(angRad);
            float maxH = peacLevel * PeacockBaseMaxHeight * PeacockLengthScale[i] * PeacockMasterScale;
            float peacockTanCast = MathF.Sqrt(MathF.Sqrt(2f) * 1800f * MathF.Max(0f, maxH));

            float peTilt = PeacockTilt[i] * MathF.PI / 180f;
            float vdx = MathF.Sin(peTilt);
            float vdy = -MathF.Cos(peTilt);
            float speed = MathF.Abs(vdy * peacockTanCast);
            // The same mist-life rule as the doves, with a 0.16 s base and a per-nozzle scale.
            float mistLife = (speed / 1800f * 2f + 0.16f) * PeacockLifeScale[i];
            float lifeAfterFeedOff = MathF.Max(0f, mistLife - PeacockCastOffSeconds[i]);

            float lightIdx = anyPeacockLightHasOwn ? LightSourcePeacockBase : NoLightSource;

            // The second light slot carries the nozzle's tilt in degrees rather than a light code.
            EmitNozzle(nzX, nzY, vdx, vdy,
                      maxH, peacPer, lifeAfterFeedOff,
                      PeacockCastOffSeconds[i], 8f,
                      thicknessScale: PeacockThicknessScale,
                      lightSourceIndex: lightIdx,
                      lightSourceIndexB: PeacockTilt[i]);
        }

        // Break envelope over HelixSpoutBreakDuration: during the first 30% height and rate fade
        // to zero, the middle 40% stays off, and the last 30% ramps back. Halfway through, the
        // factor is 0.
        float spoutBreakFactor = 1f;
        if (_spoutBreakActive)
        {
            _spoutBreakElapsed += (float)dt;
            float bt = Math.Clamp(_spoutBreakElapsed / HelixSpoutBreakDuration, 0f, 1f);
            if (bt < 0.3f) spoutBreakFactor = 1f - bt / 0.3f;
            else if (bt < 0.7f) spoutBreakFactor = 0f;
            else spoutBreakFactor = (bt - 0.7f) / 0.3f;
            if (bt >= 1f) _spoutBreakActive = false;
        }

        float spoutLevelRaw = _spoutRamp.Advance((float)dt, Math.Clamp(SpoutLevel, 0f, 5f), SpoutRiseSeconds, SpoutFallSeconds);
        float spoutLevel = spoutLevelRaw / 5f;
        float spoutH = spoutLevel * SpoutBaseMaxHeight * SpoutLengthScale * spoutBreakFactor;
        // 150 per second at full level, split over the two spouts and cut by the same break factor
        // as the height.
        float spoutPps = 150f * spoutLevel * EffectiveSpawnDensity / SpoutCount * spoutBreakFactor;
        float spoutCenterX = centerX + SpoutOffsetX;
        float spoutCenterY = centerY + SpoutOffsetY;
        EmitNozzle(spoutCenterX - SpoutHalfGapPx, spoutCenterY, 0f, -1f, spoutH, spoutPps, NoMistCutoff, 0.5f, 5f, thicknessScale: SpoutThicknessScale / 2f, lightSourceIndex: SpoutHelixLeftHasOwnColor  ? LightSourceSpoutHelixLeft  : NoLightSource);
        EmitNozzle(spoutCenterX + SpoutHalfGapPx, spoutCenterY, 0f, -1f, spoutH, spoutPps, NoMistCutoff, 0.5f, 5f, thicknessScale: SpoutThicknessScale / 2f, lightSourceIndex: SpoutHelixRightHasOwnColor ? LightSourceSpoutHelixRight : NoLightSource);

        _waveTime += (float)dt;
        // A pinned value replaces the configured wave clock; otherwise the clock advances with dt.
        _activeWaveElapsedSeconds = _wavePinnedSeconds ?? _activeWaveElapsedSeconds + (float)dt;
        // Chase cycle: 4.9 s equals 49 × WaveStepBetween, the start delay of the last of the 50
        // valves, plus rise, hold and fall, which makes 5.6 s with the defaults.
        float totalWaveCycle = 4.9f + WaveRiseSeconds + WaveHoldDuration + WaveFallSeconds;
        float waveLevel = Math.Clamp(WaveLevel, 0f, 5f) / 5f;
        float waveFullHeight = WaveBaseMaxHeight * WaveLengthScale;
        // waveH follows WaveLevel for the chase and steady modes, while configured waves and
        // overrides use waveFullHeight.
        float waveH = waveLevel * WaveBaseMaxHeight * WaveLengthScale;
        float waveGroundY = centerY - 5f + WaveOffsetY;

        float wavePhase = _waveTime % totalWaveCycle;
        float waveRowCenter = (WaveStartOffsetX + WaveEndOffsetX) / 2f;
        // With the defaults the row centre is 17.41 px right of the stage centre and the half span
        // is 409.8 px.
        float waveHalfSpan = (WaveEndOffsetX - WaveStartOffsetX) / 2f * WaveSpreadScale;

        Dictionary<int, int>? posMap1 = null;
        Dictionary<int, int>? posMap2 = null;
        float stepBetween1 = 0f, stepBetween2 = 0f;
        int step1Minus1 = 0, step2Minus1 = 0;

        // For a configured wave, each action gets a map from valve to step position and a delay
        // between steps.
        if (ActiveWaveConfig is not null)
        {
            float timerSeconds = (float)ActiveWaveConfig.Timer;

            if (ActiveWaveConfig.Action1 != _cachedWaveTimingAction1)
            { _cachedWaveTimingAction1 = ActiveWaveConfig.Action1; _cachedWaveTimingResult1 = BuildWaveTimingMap(ActiveWaveConfig.Action1); }
            if (ActiveWaveConfig.Action2 != _cachedWaveTimingAction2)
            { _cachedWaveTimingAction2 = ActiveWaveConfig.Action2; _cachedWaveTimingResult2 = BuildWaveTimingMap(ActiveWaveConfig.Action2); }

            (posMap1, int count1) = _cachedWaveTimingResult1;
            (posMap2, int count2) = _cachedWaveTimingResult2;
            // The step delays are recomputed each frame because the timer can change while the
            // maps stay cached.
            stepBetween1 = ComputeWaveStepBetween(count1, ActiveWaveConfig.Action1.Action, timerSeconds, WaveRiseSeconds, WaveHoldDuration, WaveFallSeconds);
            stepBetween2 = ComputeWaveStepBetween(count2, ActiveWaveConfig.Action2.Action, timerSeconds, WaveRiseSeconds, WaveHoldDuration, WaveFallSeconds);
            // Index of the last step, used to delay right-to-left stepping.
            step1Minus1 = Math.Max(0, count1 - 1);
            step2Minus1 = Math.Max(0, count2 - 1);
        }

        // Each valve's height comes from the first rule that applies: a Wave2 state, an individual
        // override, the configured wave, the free-running chase, or a steady height.
        for (int i = 0; i < WaveCount; i++)
        {
            var individualOverride = _individualValveOverrides is not null && i < _individualValveOverrides.Length ? _individualValveOverrides[i] : null;
            var wave2State = _wave2ValveStates is not null && i < _wave2ValveStates.Length ? _wave2ValveStates[i] : null;
            // When Wave2 takes over a valve, its level starts from the fraction the valve had last
            // frame, so it moves on from there without a jump.
            if (!wave2State.HasValue)
            {
                _wave2ValveLevel[i] = 0f;
                _wave2WasInControl[i] = false;
            }
            else if (!_wave2WasInControl[i])
            {
                _wave2ValveLevel[i] = _wave2PrevFraction[i];
                _wave2WasInControl[i] = true;
            }
            float thisWaveH;
            if (wave2State is { } wave2On)
            {
                // Wave2 valves move linearly, covering full travel in the rise or fall time; with
                // a 0.2 s rise and dt 1/60 they gain about 0.083 per frame.
                float rate1 = (float)dt / MathF.Max(0.02f, WaveRiseSeconds);
                float rate2 = (float)dt / MathF.Max(0.02f, WaveFallSeconds);
                ref float current = ref _wave2ValveLevel[i];
                current = wave2On ? MathF.Min(1f, current + rate1) : MathF.Max(0f, current - rate2);
                thisWaveH = waveFullHeight * current;
            }
            else if (individualOverride is { } isOn)
                thisWaveH = isOn ? waveFullHeight : 0f;
            else if (ActiveWaveConfig is not null && WaveAnimate)
            {
                WaveAction? action = null;
                int stepPosition = 0, lastStep = 0;
                float stepBetween = 0f;

                // A valve listed in both maps follows Action1.
                if (posMap1!.TryGetValue(i, out int pos1))
                {
                    action = ActiveWaveConfig.Action1;
                    stepPosition = pos1;
                    lastStep = step1Minus1;
                    stepBetween = stepBetween1;
                }
                else if (posMap2!.TryGetValue(i, out int pos2))
                {
                    action = ActiveWaveConfig.Action2;
                    stepPosition = pos2;
                    lastStep = step2Minus1;
                    stepBetween = stepBetween2;
                }

                if (action is null)
                {
                    thisWaveH = 0f;
                }
                else
                {
                    float ltrHeight = 0f, rtlHeight = 0f;
                    // A missing direction behaves as "none", which steps left to right.
                    string dir = action.Direction ?? "none";

                    // Left-to-right, both and none delay each step by its position; right-to-left
                    // delays by its distance from the last step, so "both" makes two fronts.
                    if (dir == "ltr" || dir == "both" || dir == "none")
                    {
                        float ltrDelay = stepPosition * stepBetween;
                        ltrHeight = WaveActionHeight(action.Action, _activeWaveElapsedSeconds - ltrDelay, waveFullHeight, WaveRiseSeconds, WaveHoldDuration, WaveFallSeconds);
                    }
                    if (dir == "rtl" || dir == "both")
                    {
                        float rtlDelay = (lastStep - stepPosition) * stepBetween;
                        rtlHeight = WaveActionHeight(action.Action, _activeWaveElapsedSeconds - rtlDelay, waveFullHeight, WaveRiseSeconds, WaveHoldDuration, WaveFallSeconds);
                    }

                    // Two fronts combine by taking the higher height, except a two-way
                    // wave-remove, which takes the lower, so the water goes as soon as either
                    // front reaches the valve.
                    thisWaveH = (action.Action == "wave-remove" && dir == "both")
                        ? MathF.Min(ltrHeight, rtlHeight)
                        : MathF.Max(ltrHeight, rtlHeight);

                    // Pulsate blanks the valve in the second half of each period; with 1 s,
                    // heights show from 0 to 0.5 s of each second and are zero from 0.5 to 1 s.
                    if (action.Pulsate > 1e-4 && _activeWaveElapsedSeconds >= 0)
                    {
                        float p = (float)action.Pulsate;
                        if ((_activeWaveElapsedSeconds % p) >= p / 2f)
                            thisWaveH = 0f;
                    }
                }
            }
            else if (WaveAnimate)
            {
                // Each valve lags its left neighbour by 0.1 s, wrapped into the cycle.
                float tau0 = wavePhase - i * WaveStepBetween;
                if (tau0 < 0) tau0 += totalWaveCycle;

                float tauStart = WaveRiseSeconds;
                float tauEnd = WaveRiseSeconds + WaveHoldDuration;
                float tauFinal = WaveRiseSeconds + WaveHoldDuration + WaveFallSeconds;

                // Eases up over the rise time, holds, eases down over the fall time, then stays
                // off until the cycle wraps.
                thisWaveH = tau0 <= tauStart
                    ? waveH * EasedRamp01(tau0 / tauStart)
                    : tau0 <= tauEnd
                        ? waveH
                        : tau0 <= tauFinal
                            ? waveH * (1f - EasedRamp01((tau0 - tauEnd) / WaveFallSeconds))
                            : 0f;
            }
            else
                thisWaveH = ActiveWaveConfig is null ? waveH : waveFullHeight;

            // Recorded for the module warning check; a height of 0.001 px or less counts as dry.
            _waveValveHasWater[i] = thisWaveH > 1e-3f;

            // Fraction of full height kept so that Wave2 can start from it if it takes this valve
            // next frame.
            _wave2PrevFraction[i] = waveFullHeight > 1e-4f
                ? Math.Clamp(thisWaveH / waveFullHeight, 0f, 1f)
                : 0f;

            // Valve i sits at i/49 of the span, so valves 0 and 49 land on the two ends.
            float wvX = centerX + WaveOffsetX + waveRowCenter - waveHalfSpan + (i / 49f) * (waveHalfSpan * 2f);
            // Spawn is proportional to height; a full jet of 240 × 0.9567 ≈ 229.6 px gives 140 ×
            // 0.918 ≈ 128.6 per second at density 1.
            float wvSpr = WaveBaseSpawn * (thisWaveH / WaveSpawnNormalizeHeight) * EffectiveSpawnDensity * WaveSpawnRateMultiplier;
            EmitNozzle(wvX, waveGroundY, 0f, -1f, thisWaveH, wvSpr, NoMistCutoff, 0.5f, 6f, thicknessScale: WaveThicknessScale, jitterScale: WaveJitterScale);
        }

        // The advanced sweep height uses group A's sweep length scale at every position.
        float advSweepTargetScale = SweepBaseMaxHeight * SweepLengthScale * SweepMasterScale * GroupsMasterScale * AdvancedSweepHeightScale;
        // The water level moves linearly, taking AdvancedSweepWaterRiseSeconds (at least 0.02 s)
        // for full travel both on and off.
        float advSweepRamp = (float)dt / MathF.Max(0.02f, AdvancedSweepWaterRiseSeconds);
        for (int position = 0; position < 7; position++)
        {
            bool isGroupA = IsGroupAPosition(position);
            // The same offset as the normal sweep nozzles, half the Ring1 span plus the group's
            // edge offset; the three nozzles sit at −1, 0 and +1 times it.
            float ringSpacingHalf = ((isGroupA ? Ring1Count : Ring1CountB) - 1) * RingSpacing * RingSpacingMultiplier[0] / 2f
                + (isGroupA ? SweepEdgeOffsetPx : SweepEdgeOffsetPxB);
            float posX = centerX + PositionOffsetX[position];
            for (int nozzle = 0; nozzle < 3; nozzle++)
            {
                int idx = position * 3 + nozzle;
                float targetOn = _advancedWaterOn[idx] ? 1f : 0f;
                _advancedWaterLevel[idx] += Math.Clamp(targetOn - _advancedWaterLevel[idx], -advSweepRamp, advSweepRamp);
                float level = _advancedWaterLevel[idx];
                float h = (float)(_advancedAngleDegrees[idx] * Math.PI / 180.0);
                float maxH = advSweepTargetScale * level;
                float pps = 150f * level * EffectiveSpawnDensity * AdvancedSweepSpawnRateMultiplier;
                // Unlike the sweep, the height is not divided by cos², so tilting does not raise
                // the launch speed.
                float vT = MathF.Sqrt(MathF.Sqrt(2f) * 1800f * MathF.Max(0.001f, AdvancedSweepGravityScale) * MathF.Max(0f, maxH));
                float gH = 1800f * MathF.Max(0.001f, AdvancedSweepGravityScale);
                float flightHAtCall = vT * MathF.Cos(h) / gH;
                float apexH = vT / gH;
                // Life is the time to the apex along the tilted vertical speed, times the end
                // factor, but never less than half the upright apex time. At full level and 20°,
                // 695.6 × 0.940 / 1800 × 0.95 ≈ 0.345 s.
                float life = MathF.Max(flightHAtCall * AdvancedSweepStreamEndApexFactor, apexH * 0.5f);
                // Cast-off is WaveHoldDuration (0.2) times the life, with a minimum of 0.04 s;
                // 0.345 s gives 0.069 s.
                float castOff = MathF.Max(0.04f, life * WaveHoldDuration);
                EmitNozzle(posX + (nozzle - 1) * ringSpacingHalf, waveGroundY, MathF.Sin(h), -MathF.Cos(h), maxH, pps, life, castOff, 9f, thicknessScale: AdvancedSweepThicknessScale, jitterScale: AdvancedSweepJitterScale, gravityScale: AdvancedSweepGravityScale);
            }
        }

        // The nozzle table is complete, and unmapping hands it to the GPU.
        context.Unmap(_nozzleBuffer!, 0);

        // The assignment buffer is mapped even when nothing spawns, so the GPU always gets a
        // freshly discarded buffer; only totalSpawn entries are copied.
        MappedSubresource assignMap = context.Map(_spawnAssignmentBuffer!, 0, MapMode.WriteDiscard, MapFlags.None);
        if (totalSpawn > 0)
        {
            fixed (uint* src = _spawnAssignmentScratch)
                Buffer.MemoryCopy(src, (void*)assignMap.DataPointer, MaxSpawnPerFrame * sizeof(uint), totalSpawn * sizeof(uint));
        }
        context.Unmap(_spawnAssignmentBuffer!, 0);

        return totalSpawn;

        // Writes one 16-float nozzle record at the next index and queues its spawns. Launch speed
        // is sqrt(√2 × 1800 × gravityScale × height), so a 100 px jet at scale 1 gets about 504.5;
        // height is floored at 0 and gravity scale at 0.001.
        void EmitNozzle(float x, float y, float dirX, float dirY, float height, float spawnRate, float mistCutoffAge, float mistFeather, float layer,
                        float maskRadiusX = -1e6f, float maskFeather = 1f,
                        float thicknessScale = 1f, float jitterScale = 1f,
                        float lightSourceIndex = -1f, float lightSourceIndexB = -1f, float lightBlendWeight = 0f, float gravityScale = 1f)
        {
            float velocity = MathF.Sqrt(MathF.Sqrt(2f) * 1800f * MathF.Max(0.001f, gravityScale) * MathF.Max(0f, height));
            int bufOff = nozzleIndex * 16;
            np[bufOff + 0] = x;
            np[bufOff + 1] = y;
            np[bufOff + 2] = dirX;
            np[bufOff + 3] = dirY;
            np[bufOff + 4] = velocity;
            np[bufOff + 5] = mistCutoffAge;
            np[bufOff + 6] = mistFeather;
            np[bufOff + 7] = maskRadiusX;
            np[bufOff + 8] = maskFeather;
            np[bufOff + 9] = thicknessScale;
            np[bufOff + 10] = jitterScale;
            np[bufOff + 11] = lightSourceIndex;
            np[bufOff + 12] = lightSourceIndexB;
            np[bufOff + 13] = lightBlendWeight;
            np[bufOff + 14] = layer;
            np[bufOff + 15] = gravityScale;

            // The fractional part carries over. At 150 per second and dt 1/60 the accumulator
            // reaches 2.5, giving 2 spawns and leaving 0.5; next it reaches 3.0 and gives 3, so
            // frames alternate between 2 and 3.
            ref float accumulator = ref _spawnAccumulators[nozzleIndex];
            accumulator += spawnRate * (float)dt;
            uint countHere = (uint)accumulator;
            accumulator -= countHere;
            for (uint i = 0; i < countHere; i++)
            {
                // Once the frame's list is full, this nozzle's remaining whole spawns are dropped,
                // because the accumulator has already been reduced.
                if (totalSpawn >= MaxSpawnPerFrame) break;
                _spawnAssignmentScratch[(int)totalSpawn++] = (uint)nozzleIndex;
            }
            // The index advances even for nozzles with zero rate, so every later nozzle keeps its
            // slot for the frame.
            nozzleIndex++;
        }
    }

    /// <summary>
    /// Copies the GPU counter into this frame's staging buffer and reads the copy made two frames
    /// earlier without waiting. If that copy is not ready, ActiveParticleCount keeps its old value.
    /// </summary>
    private unsafe void ReadAliveCount(ID3D11DeviceContext context)
    {
        int write = _aliveFrame % _aliveStaging.Length;
        context.CopyResource(_aliveStaging[write]!, _aliveCounterBuffer!);
        _aliveFrame++;

        // With three buffers, (write + 1) % 3 is the oldest copy; on frame 5 the write goes to
        // buffer 2 and the read comes from buffer 0, written on frame 3.
        ID3D11Buffer? read = _aliveStaging[(write + 1) % _aliveStaging.Length];
        if (read is not null && context.Map(read, 0, MapMode.Read, MapFlags.DoNotWait, out MappedSubresource m).Success)
        {
            ActiveParticleCount = (int)*(uint*)m.DataPointer;
            context.Unmap(read, 0);
        }
    }

    /// <summary>
    /// Packs the 32-byte sim constants; the spawn cursor, count and capacity are written as uints
    /// into floats 2–4 of the same block.
    /// </summary>
    private unsafe void UpdateSimParams(ID3D11DeviceContext context, double dt, uint spawnCount)
    {
        _randomSeedAccumulator += 1f;
        MappedSubresource map = context.Map(_simParamsBuffer!, 0, MapMode.WriteDiscard, MapFlags.None);
        float* p = (float*)map.DataPointer;
        p[0] = (float)dt;
        p[1] = Gravity;
        uint* ip = (uint*)(p + 2);
        ip[0] = _spawnCursor;
        ip[1] = spawnCount;
        ip[2] = _activeCapacity;
        p[5] = _randomSeedAccumulator;
        p[6] = 0f; p[7] = 0f;
        context.Unmap(_simParamsBuffer!, 0);
    }

    /// <summary>
    /// Fills the 12 render constants and then the lighting buffer. The scene edges come from the
    /// outermost Ring1 spans over all positions: the default leftmost module at −380 with a 38.45
    /// px half span puts the left fade edge at centre − 478.45 after the 60 px margin.
    /// </summary>
    private unsafe void UpdateRenderParams(ID3D11DeviceContext context, int viewportWidth, int viewportHeight)
    {
        float centerX = viewportWidth / 2f + CenterXOffset;
        float centerY = viewportHeight - BaselineMarginPx + BaselineYOffset;
        MappedSubresource map = context.Map(_renderParamsBuffer!, 0, MapMode.WriteDiscard, MapFlags.None);
        float* p = (float*)map.DataPointer;
        p[0] = viewportWidth;
        p[1] = viewportHeight;
        p[2] = StrokeWidth * ParticleSizeScale;
        // Bazooka centre x for the shaders.
        p[3] = centerX + BazookaOffsetX;

        float sceneLeft = float.MaxValue, sceneRight = float.MinValue;
        for (int pos = 0; pos < 7; pos++)
        {
            float px = centerX + PositionOffsetX[pos];
            float halfSpan = (IsGroupAPosition(pos) ? Ring1Count : Ring1CountB) - 1;
            halfSpan *= RingSpacing * RingSpacingMultiplier[0] / 2f;
            sceneLeft = MathF.Min(sceneLeft, px - halfSpan);
            sceneRight = MathF.Max(sceneRight, px + halfSpan);
        }
        p[4] = sceneLeft - SceneEdgeMarginPx;
        p[5] = sceneRight + SceneEdgeMarginPx;
        p[6] = SceneEdgeFeatherPx;
        p[7] = centerY + SceneBottomMarginPx;
        p[8] = SceneBottomFeatherPx;
        p[9] = 0f; p[10] = 0f; p[11] = 0f;
        context.Unmap(_renderParamsBuffer!, 0);

        UpdateModuleLightingParams(context, centerX, centerY);
    }

    /// <summary>
    /// Writes the lighting block: a left and a right light per module (colour plus x) in slots
    /// 0–13, fixed colours for the back row, doves and spout/helix, six peacock lights with
    /// positions and aims, then the clamped peacock beam, spill and wash parameters.
    /// </summary>
    private unsafe void UpdateModuleLightingParams(ID3D11DeviceContext context, float centerX, float baselineY)
    {
        MappedSubresource map = context.Map(_moduleLightingBuffer!, 0, MapMode.WriteDiscard, MapFlags.None);
        float* p = (float*)map.DataPointer;

        for (int i = 0; i < 7; i++)
        {
            float posX = centerX + PositionOffsetX[i];
            (float lr, float lg, float lb) = ModuleLeftColors[i];
            p[i * 4 + 0] = lr; p[i * 4 + 1] = lg; p[i * 4 + 2] = lb;
            p[i * 4 + 3] = posX - ModuleLeftRightSpreadPx;

            (float rr, float rg, float rb) = ModuleRightColors[i];
            // The right lights follow the seven left ones, in slots 7–13.
            int leftSourceIdx = i + 7;
            p[leftSourceIdx * 4 + 0] = rr; p[leftSourceIdx * 4 + 1] = rg; p[leftSourceIdx * 4 + 2] = rb;
            p[leftSourceIdx * 4 + 3] = posX + ModuleLeftRightSpreadPx;
        }

        p[56] = BackRowColor.R; p[57] = BackRowColor.G; p[58] = BackRowColor.B; p[59] = 0f;

        int o15 = (int)LightSourceDove * 4;
        p[o15 + 0] = DoveColor.R; p[o15 + 1] = DoveColor.G; p[o15 + 2] = DoveColor.B; p[o15 + 3] = 0f;

        int o16 = (int)LightSourceSpoutHelixLeft  * 4;
        p[o16 + 0] = SpoutHelixLeftColor.R;  p[o16 + 1] = SpoutHelixLeftColor.G;  p[o16 + 2] = SpoutHelixLeftColor.B;  p[o16 + 3] = 0f;
        int o17 = (int)LightSourceSpoutHelixRight * 4;
        p[o17 + 0] = SpoutHelixRightColor.R; p[o17 + 1] = SpoutHelixRightColor.G; p[o17 + 2] = SpoutHelixRightColor.B; p[o17 + 3] = 0f;

        bool anyPeacockHasOwn = false;
        for (int i = 0; i < 6; i++)
        {
            bool hasOwn = PeacockLightHasOwnColor[i];
            anyPeacockHasOwn |= hasOwn;
            (float pr, float pg, float pb) = PeacockLightColors[i];
            int idx = 18 + i;
            // A peacock light without its own colour is written as black.
            p[idx * 4 + 0] = hasOwn ? pr : 0f; p[idx * 4 + 1] = hasOwn ? pg : 0f; p[idx * 4 + 2] = hasOwn ? pb : 0f; p[idx * 4 + 3] = 0f;

            (float px, float py) = GetPeacockLightPosition(i, centerX, baselineY);
            int posIdx = 24 + i;
            p[posIdx * 4 + 0] = px; p[posIdx * 4 + 1] = py; p[posIdx * 4 + 2] = PeacockLightAimDegrees[i]; p[posIdx * 4 + 3] = 0f;
        }

        // The peacock scale used for falloff, wash height and light spacing is never below 0.1,
        // the value of WaveStepBetween.
        float washScale = MathF.Max(PeacockMasterScale, WaveStepBetween);

        // The clamps keep widths and distances at 1 or more and fractions within 0–1.
        p[120] = MathF.Max(PeacockBeamSigmaDegrees, 1f);
        p[121] = Math.Clamp(PeacockBeamFloor, 0f, 1f);
        p[122] = MathF.Max(PeacockBeamFalloffPx * washScale, 1f);
        p[123] = Math.Clamp(PeacockBeamFalloffMin, 0f, 1f);

        p[124] = MathF.Max(PeacockSpillStrength, 0f);
        p[125] = MathF.Max(PeacockSpillSigmaDegrees, 1f);
        p[126] = MathF.Max(PeacockSpillFalloffPx * washScale, 1f);
        p[127] = MathF.Max(PeacockSpillFeatherPx, 1f);

        // Floats 11 and 47 are the x positions already written for the left light of module index
        // 2 and the right light of module index 4.
        p[128] = p[11];
        p[129] = p[47];
        p[130] = anyPeacockHasOwn ? 1f : 0f;
        p[131] = Math.Clamp(BlackLevel, 0f, 1f);

        p[132] = Math.Clamp(PeacockWashStart, 0f, 1f);
        // The wash end is kept at least 0.01 above the wash start.
        p[133] = MathF.Max(PeacockWashEnd, PeacockWashStart + 0.01f);
        p[134] = Math.Clamp(PeacockWashMaxCenter, 0f, 1f);
        p[135] = Math.Clamp(PeacockWashMaxOuter, 0f, 1f);
        // Wash height scales with the peacock size; the default is 375 × 1 × 0.85 = 318.75 px.
        p[136] = PeacockBaseMaxHeight * washScale * 0.85f;
        p[137] = Math.Clamp(PeacockWashStrength, 0f, 1f);

        p[138] = centerX + PeacockOffsetX;
        p[139] = baselineY + PeacockOffsetY;

        p[140] = DoveRightColor.R; p[141] = DoveRightColor.G; p[142] = DoveRightColor.B; p[143] = 0f;

        context.Unmap(_moduleLightingBuffer!, 0);
    }

    /// <summary>
    /// Six lights spaced evenly and centred on the peacock. index − 2.5 runs from −2.5 to 2.5, so
    /// with 17 px spacing they span −42.5 to +42.5 px.
    /// </summary>
    private (float x, float y) GetPeacockLightPosition(int index, float centerX, float baselineY)
    {
        float scale = MathF.Max(PeacockMasterScale, WaveStepBetween);
        float cx = centerX + PeacockOffsetX;
        float y = baselineY + PeacockOffsetY;
        float x = cx + (index - 2.5f) * PeacockLightSpacingPx * scale;
        return (x, y + PeacockLightOffsetYPx);
    }

    /// <summary>
    /// Live particle count from the readback, two frames behind.
    /// </summary>
    public int ActiveParticleCount { get; private set; }

    /// <summary>
    /// Even positions 0, 2, 4 and 6 are group A, which matches modules 1, 3, 5 and 7 in the all-a
    /// wave group.
    /// </summary>
    private static bool IsGroupAPosition(int position) => position % 2 == 0;

    /// <summary>
    /// Cubic ease-out clamped to 0–1; t = 0.5 gives 1 − 0.125 = 0.875.
    /// </summary>
    private static float EasedRamp01(float t)
    {
        if (t <= 0) return 0f;
        if (t >= 1) return 1f;
        return 1f - MathF.Pow(1f - t, 3f);
    }

    /// <summary>
    /// Maps valve index to step position for one action. Module lists (individual, all-a or all-b)
    /// number the valves from 0 inside each module, so the modules step in parallel and the step
    /// count is the largest module size. Other groups step through their valves in one sequence,
    /// and an unknown group gives an empty map.
    /// </summary>
    private static (Dictionary<int, int> posMap, int stepCount) BuildWaveTimingMap(WaveAction action)
    {
        var posMap = new Dictionary<int, int>();
        int stepCount;

        List<int>? activeIndividual = null;
        var rawIndividual = action.Individual;
        if (rawIndividual is not null && rawIndividual.Count > 0)
        {
            activeIndividual = new List<int>();
            // Module numbers outside 1–7 are skipped, and a duplicate number rewrites the same
            // entries.
            foreach (var v in action.Individual) if (v >= 1 && v <= PositionCount) activeIndividual.Add(v);
        }
        else if (action.Group == "all-a")
            activeIndividual = new List<int> { 1, 3, 5, 7 };
        else if (action.Group == "all-b")
            activeIndividual = new List<int> { 2, 4, 6 };

        if (activeIndividual is not null)
        {
            int maxCount = 0;
            foreach (int moduleNumber in activeIndividual)
            {
                var (start, end) = WaveModuleRanges[moduleNumber - 1];
                int posInModule = 0;
                for (int valveIdx = start; valveIdx <= end; valveIdx++)
                {
                    posMap[valveIdx] = posInModule;
                    posInModule++;
                }
                // Module 4 has eight valves, so any list that includes it gives eight steps;
                // otherwise there are seven.
                maxCount = Math.Max(maxCount, posInModule);
            }
            stepCount = maxCount;
        }
        else
        {
            var steppedOrder = new List<int>();
            switch (action.Group)
            {
                case "all":
                    for (int i = 0; i < WaveCount; i++) steppedOrder.Add(i);
                    break;
                // "odd" adds valves 0, 2, 4, … and "even" adds 1, 3, 5, …
                case "odd":
                    for (int v = 0; v < WaveCount; v += 2) steppedOrder.Add(v);
                    break;
                case "even":
                    for (int v = 1; v < WaveCount; v += 2) steppedOrder.Add(v);
                    break;
                case "left":
                    for (int v = 0; v <= 24; v++) steppedOrder.Add(v);
                    break;
                case "right":
                    for (int v = 25; v < WaveCount; v++) steppedOrder.Add(v);
                    break;
            }
            for (int p = 0; p < steppedOrder.Count; p++) posMap[steppedOrder[p]] = p;
            stepCount = steppedOrder.Count;
        }

        // all-on and all-off put every valve at step 0 so that all valves change together.
        if (action.Action is "all-on" or "all-off")
        {
            foreach (int v in new List<int>(posMap.Keys)) posMap[v] = 0;
            stepCount = posMap.Count > 0 ? 1 : 0;
        }

        return (posMap, stepCount);
    }

    /// <summary>
    /// Delay between steps. Singular actions divide the timer evenly, with a minimum of 0.01 s.
    /// Other actions spread the start times so the last step finishes its rise, hold and fall
    /// within the timer, plus 1 s for "wave"; a 3 s timer with 7 steps and the defaults gives (3 +
    /// 1 − 0.7) / 6 = 0.55 s.
    /// </summary>
    private static float ComputeWaveStepBetween(int stepCount, string actionType, float timerSeconds, float rise, float hold, float fall)
    {
        if (stepCount <= 1) return 0f;
        if (actionType == "singular")
            return MathF.Max(0.01f, timerSeconds / stepCount);
        float relativeEnd = actionType == "wave" ? 1f : 0f;
        return (timerSeconds + relativeEnd - rise - hold - fall) / (stepCount - 1);
    }

    /// <summary>
    /// Height of one valve tRelSeconds after its own start. Before the start a wave-remove valve is
    /// full and any other valve is dry.
    /// </summary>
    private static float WaveActionHeight(string action, float tRelSeconds, float peakHeight, float rise, float hold, float fall)
    {
        if (tRelSeconds < 0) return action == "wave-remove" ? peakHeight : 0f;
        switch (action)
        {
            case "all-off": return 0f;
            case "all-on":
            case "wave-hold":
                if (tRelSeconds <= rise) return peakHeight * EasedRamp01(tRelSeconds / rise);
                return peakHeight;
            case "wave-remove":
                if (tRelSeconds <= fall) return peakHeight * (1f - EasedRamp01(tRelSeconds / fall));
                return 0f;
            // Singular rises and then falls over the rise time again, with no hold.
            case "singular":
            {
                if (tRelSeconds <= rise) return peakHeight * EasedRamp01(tRelSeconds / rise);
                float tFall = tRelSeconds - rise;
                if (tFall > rise) return 0f;
                return peakHeight * (1f - EasedRamp01(tFall / rise));
            }
            case "wave":
            default:
            {
                if (tRelSeconds <= rise) return peakHeight * EasedRamp01(tRelSeconds / rise);
                float tHold = tRelSeconds - rise;
                if (tHold <= hold) return peakHeight;
                float tFall = tHold - hold;
                if (tFall > fall) return 0f;
                return peakHeight * (1f - EasedRamp01(tFall / fall));
            }
        }
    }

    /// <summary>
    /// A light counts as on when its brightest channel reaches 0.02 and it lies more than 0.05
    /// (0.0025 squared) from UnlitTint in RGB distance.
    /// </summary>
    private static bool IsLightOn((float R, float G, float B) c)
    {
        float brightness = MathF.Max(c.R, MathF.Max(c.G, c.B));
        if (brightness < 0.02f) return false;
        float dr = c.R - UnlitTint.R;
        float dg = c.G - UnlitTint.G;
        float db = c.B - UnlitTint.B;
        return (dr * dr + dg * dg + db * db) > 0.0025f;
    }

    /// <summary>
    /// Flags every module whose left or right light is on while ModuleHasWater finds no water for
    /// it. A marker record is written for all seven modules, but the draw happens only when at
    /// least one is flagged.
    /// </summary>
    private unsafe void DrawModuleWarnings(ID3D11DeviceContext context, int viewportWidth, int viewportHeight)
    {
        if (!ModuleWarningsEnabled) return;

        float centerX = viewportWidth / 2f + CenterXOffset;
        float baselineY = viewportHeight - BaselineMarginPx + BaselineYOffset;

        int anyWarn = 0;
        MappedSubresource map = context.Map(_warnParamsBuffer!, 0, MapMode.WriteDiscard, MapFlags.None);
        float* p = (float*)map.DataPointer;
        p[0] = viewportWidth; p[1] = viewportHeight; p[2] = 0f; p[3] = 0f;

        for (int i = 0; i < 7; i++)
        {
            var (lr, lg, lb) = ModuleLeftColors[i];
            var (rr, rg, rb) = ModuleRightColors[i];
            bool leftOn  = IsLightOn((lr, lg, lb));
            bool rightOn = IsLightOn((rr, rg, rb));
            bool warn = (leftOn || rightOn) && !ModuleHasWater(i);
            if (warn) anyWarn++;

            int off = 4 + i * 12;
            p[off + 0] = centerX + PositionOffsetX[i];
            p[off + 1] = baselineY + ModuleWarningOffsetYPx;
            p[off + 2] = ModuleWarningRadiusPx;
            p[off + 3] = warn ? 1f : 0f;
            // A module with only one lit side shows that side's colour in both slots.
            var (tr, tg, tb) = leftOn ? (lr, lg, lb) : (rr, rg, rb);
            var (sr, sg, sb) = rightOn ? (rr, rg, rb) : (lr, lg, lb);
            p[off + 4] = tr; p[off + 5] = tg; p[off + 6] = tb; p[off + 7] = 0f;
            p[off + 8] = sr; p[off + 9] = sg; p[off + 10] = sb; p[off + 11] = 0f;
        }
        context.Unmap(_warnParamsBuffer!, 0);

        if (anyWarn == 0) return;

        context.RSSetViewport(0, 0, viewportWidth, viewportHeight, 0f, 1f);
        context.RSSetState(_rasterizerState);
        context.OMSetDepthStencilState(_depthStencilState, 0);
        context.OMSetBlendState(_blendState);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_warnVertexShader);
        context.VSSetConstantBuffer(0, _warnParamsBuffer);
        context.PSSetShader(_warnPixelShader);
        // 42 vertices, six for each of the seven modules.
        context.Draw(42, 0);
    }

    /// <summary>
    /// Any non-zero target level in the position's group counts as water, so one active ring or
    /// sweep marks every module of that group; target levels are used, not eased ones.
    /// </summary>
    private bool ModuleHasWater(int position)
    {
        bool generalA = Ring1Level > 0f || Ring3Level > 0f || Ring4Level > 0f || Ring5Level > 0f
                      || SweepLevel > 0f || CandelabraLevel > 0f;
        bool generalB = Ring1LevelB > 0f || Ring3LevelB > 0f || Ring4LevelB > 0f || Ring5LevelB > 0f
                      || SweepLevelB > 0f || CandelabraLevelB > 0f;
        bool isA = IsGroupAPosition(position);
        return (isA ? generalA : generalB) || ModuleHasAdvancedSweepWater(position) || ModuleHasWaveWater(position);
    }

    /// <summary>
    /// True when any of the position's three advanced sweep nozzles has water switched on.
    /// </summary>
    private bool ModuleHasAdvancedSweepWater(int position)
    {
        int baseIdx = position * 3;
        for (int n = 0; n < 3; n++)
        {
            int idx = baseIdx + n;
            if (idx < AdvancedSweepNozzleCount && _advancedWaterOn[idx]) return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the wave flags from the last nozzle build.
    /// </summary>
    private bool ModuleHasWaveWater(int position)
    {
        var (start, end) = WaveModuleRanges[position];
        for (int v = start; v <= end && v < WaveCount; v++)
        {
            if (_waveValveHasWater[v]) return true;
        }
        return false;
    }

    /// <summary>
    /// Binds the particle SRV and the constants once, then issues one draw per layer pass with only
    /// the layer buffer changed. Each pass draws six vertices for every active particle slot.
    /// </summary>
    private void DrawParticles(ID3D11DeviceContext context)
    {
        context.RSSetState(_rasterizerState);
        context.OMSetDepthStencilState(_depthStencilState, 0);
        context.OMSetBlendState(_blendState);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_vertexShader);
        context.VSSetShaderResource(0, _particleSrv);
        context.VSSetConstantBuffer(0, _renderParamsBuffer);
        context.VSSetConstantBuffer(1, _moduleLightingBuffer);
        context.PSSetShader(_pixelShader);
        context.PSSetConstantBuffer(0, _renderParamsBuffer);
        context.PSSetConstantBuffer(1, _moduleLightingBuffer);

        for (int layer = 0; layer < _layerParamsBuffers!.Length; layer++)
        {
            context.VSSetConstantBuffer(2, _layerParamsBuffers[layer]);
            context.Draw(_activeCapacity * 6, 0);
        }

        // Unbinding the SRV frees the particle buffer for the next frame's UAV binding.
        context.VSUnsetShaderResource(0);
    }

    /// <summary>
    /// Draws one full-screen triangle (3 vertices) that samples source with the given pixel shader;
    /// a null blend state means the default state with blending off.
    /// </summary>
    private void DrawFullScreenPass(ID3D11DeviceContext context, ID3D11ShaderResourceView source, ID3D11PixelShader pixelShader, ID3D11BlendState? blendState)
    {
        context.RSSetState(_rasterizerState);
        context.OMSetDepthStencilState(_depthStencilState, 0);
        context.OMSetBlendState(blendState);
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(_fullScreenVertexShader);
        context.PSSetShader(pixelShader);
        context.PSSetShaderResource(0, source);
        context.PSSetSampler(0, _linearClampSampler);
        context.PSSetConstantBuffer(0, _blurParamsBuffer);
        context.Draw(3, 0);
        context.PSUnsetShaderResource(0);
    }

    /// <summary>
    /// Packs the blur constants: the inverse texture size as the texel step, the blur direction,
    /// sigma, opacity, two padding floats, tint and intensity.
    /// </summary>
    private unsafe void UpdateBlurParams(ID3D11DeviceContext context, int textureWidth, int textureHeight, float sigma, float dirX, float dirY, float opacity, float tintR, float tintG, float tintB, float intensity = 1f)
    {
        MappedSubresource map = context.Map(_blurParamsBuffer!, 0, MapMode.WriteDiscard, MapFlags.None);
        float* p = (float*)map.DataPointer;
        p[0] = 1.0f / MathF.Max(1f, textureWidth);
        p[1] = 1.0f / MathF.Max(1f, textureHeight);
        p[2] = dirX;
        p[3] = dirY;
        p[4] = sigma;
        p[5] = opacity;
        p[6] = 0f;
        p[7] = 0f;
        p[8] = tintR;
        p[9] = tintG;
        p[10] = tintB;
        p[11] = intensity;
        context.Unmap(_blurParamsBuffer!, 0);
    }

    /// <summary>
    /// Releases every GPU object made by LoadContent, plus the offscreen targets; Dispose does the
    /// same work.
    /// </summary>
    public void UnloadContent()
    {
        _computeShader?.Dispose();
        _vertexShader?.Dispose();
        _pixelShader?.Dispose();
        _rasterizerState?.Dispose();
        _depthStencilState?.Dispose();
        _blendState?.Dispose();
        _particleUav?.Dispose();
        _particleSrv?.Dispose();
        _particleBuffer?.Dispose();
        _nozzleSrv?.Dispose();
        _nozzleBuffer?.Dispose();
        _spawnAssignmentSrv?.Dispose();
        _spawnAssignmentBuffer?.Dispose();
        _simParamsBuffer?.Dispose();
        _renderParamsBuffer?.Dispose();
        _moduleLightingBuffer?.Dispose();
        _aliveCounterUav?.Dispose();
        _aliveCounterBuffer?.Dispose();
        foreach (var staging in _aliveStaging) staging?.Dispose();
        if (_layerParamsBuffers is not null)
        {
            foreach (var layerBuffer in _layerParamsBuffers) layerBuffer?.Dispose();
            _layerParamsBuffers = null;
        }
        _warnVertexShader?.Dispose();
        _warnPixelShader?.Dispose();
        _warnParamsBuffer?.Dispose();
        _fullScreenVertexShader?.Dispose();
        _blurPixelShader?.Dispose();
        _compositePixelShader?.Dispose();
        _copyPixelShader?.Dispose();
        _linearClampSampler?.Dispose();
        _blurParamsBuffer?.Dispose();
        DisposeOffscreenTargets();
    }

    public void Dispose() => UnloadContent();

    /// <summary>
    /// Static, so it is shared by every renderer; it is clamped to 0–1 and sent in float 131 of the
    /// lighting buffer.
    /// </summary>
    public static float BlackLevel { get; set; } = 1f;
    /// <summary>
    /// Warning markers: an on/off switch, the marker radius, and its offset from the baseline,
    /// where a positive value moves the marker down on screen.
    /// </summary>
    public bool ModuleWarningsEnabled { get; set; } = true;
    public float ModuleWarningRadiusPx { get; set; } = 6f;
    public float ModuleWarningOffsetYPx { get; set; } = 24f;
}
