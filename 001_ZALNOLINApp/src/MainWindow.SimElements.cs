/*
 * Assembles, in a fixed order, one descriptor per adjustable fountain element, with each control
 * bound to the renderer through getter and setter lambdas rather than copied values. The ring
 * groups, sweep and candelabra come first, and their pixel heights also multiply by the shared
 * group scale. Bazooka, helix, doves, peacock, spout and wave follow; they add horizontal offset
 * bindings and size against a fixed pixel base. Each pixel getter multiplies a base height by
 * scale factors. Each pixel setter passes the typed pixels and the product of the other factors to
 * ul and stores the result as the element's own scale.
 */
using System.Collections.Generic;
using System.Windows;
using ZALNOLIN.App.Simulator;

namespace ZALNOLIN.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Requires _simRenderer to be non-null at call time, because the Ring Gap defaults read
        /// RingSpacing during this call. All other renderer access happens inside lambdas that
        /// capture this, so they act on whatever renderer _simRenderer refers to when a slider
        /// later reads or writes.
        /// </summary>
        private List<SimElementDescriptor> BuildSimElementDescriptors()
        {
            // The list keeps insertion order. A consumer sees the All Groups master first, then
            // the group elements (second argument true, no offset bindings), then the
            // free-standing elements (second argument false, with OffsetX getters and setters).
            var list = new List<SimElementDescriptor>();
            // The master All Groups scale multiplies into the Ring, Sweep and Candelabra heights.
            list.Add(new SimElementDescriptor("All Groups (A+B)",
                true,
                () => _simRenderer.GroupsMasterScale,
                v => _simRenderer.GroupsMasterScale = v,
                null, null,
                null, null,
                null,
                null, 0f,
                null, null,
                "Animate", true));
            // Ring 1 binds slot 0 of the ring arrays. The pixel getter multiplies the static base
            // height by the length, ring and group scales; for example, length 1, ring 2 and group
            // 0.5 give a factor of 1, so it reports RingBaseMaxHeight[0] unchanged. The pixel
            // setter passes the typed height and the product of every factor except
            // RingMasterScale[0] to ul and writes the result there, so the length and group scales
            // are left untouched.
            list.Add(new SimElementDescriptor("Ring 1",
                true,
                () => _simRenderer.RingMasterScale[0],
                v => _simRenderer.RingMasterScale[0] = v,
                null, null,
                () => GpuParticleRenderer.RingBaseMaxHeight[0] * _simRenderer.RingLengthScale[0] * _simRenderer.RingMasterScale[0] * _simRenderer.GroupsMasterScale,
                px => _simRenderer.RingMasterScale[0] = ul(px, GpuParticleRenderer.RingBaseMaxHeight[0] * _simRenderer.RingLengthScale[0] * _simRenderer.GroupsMasterScale),
                new SimExtraParam[]
                {
                    new SimExtraParam("Width", () => _simRenderer.RingThicknessScale[0], x => _simRenderer.RingThicknessScale[0] = x, 1f, 0.1f, 5f),
                    new SimExtraParam("Gap", () => _simRenderer.RingSpacing * _simRenderer.RingSpacingMultiplier[0], v => _simRenderer.RingSpacingMultiplier[0] = ul(v, _simRenderer.RingSpacing), _simRenderer.RingSpacing, 0.5f, 30f),
                    new SimExtraParam("Rise", () => _simRenderer.Ring1RiseSeconds, v => _simRenderer.Ring1RiseSeconds = v, 2f, 0.05f, 6f),
                    new SimExtraParam("Fall", () => _simRenderer.Ring1FallSeconds, v => _simRenderer.Ring1FallSeconds = v, 2f, 0.05f, 6f)
                },
                null, 0f,
                null, null,
                "Animate", true));
            // Ring 3 uses slot 1 of each ring array, while its rise and fall bind to the Ring3
            // properties; Ring 4 and Ring 5 continue the same shift. Gap shows RingSpacing times
            // this ring's multiplier, and it writes only the multiplier through ul with
            // RingSpacing, so the shared spacing is not changed. Its default is RingSpacing as
            // read while the list is built, so a later spacing change does not move that default.
            list.Add(new SimElementDescriptor("Ring 3",
                true,
                () => _simRenderer.RingMasterScale[1],
                v => _simRenderer.RingMasterScale[1] = v,
                null, null,
                () => GpuParticleRenderer.RingBaseMaxHeight[1] * _simRenderer.RingLengthScale[1] * _simRenderer.RingMasterScale[1] * _simRenderer.GroupsMasterScale,
                px => _simRenderer.RingMasterScale[1] = ul(px, GpuParticleRenderer.RingBaseMaxHeight[1] * _simRenderer.RingLengthScale[1] * _simRenderer.GroupsMasterScale),
                new SimExtraParam[]
                {
                    new SimExtraParam("Width", () => _simRenderer.RingThicknessScale[1], x => _simRenderer.RingThicknessScale[1] = x, 1f, 0.1f, 5f),
                    new SimExtraParam("Gap", () => _simRenderer.RingSpacing * _simRenderer.RingSpacingMultiplier[1], v => _simRenderer.RingSpacingMultiplier[1] = ul(v, _simRenderer.RingSpacing), _simRenderer.RingSpacing, 0.5f, 30f),
                    new SimExtraParam("Rise", () => _simRenderer.Ring3RiseSeconds, v => _simRenderer.Ring3RiseSeconds = v, 1.5f, 0.05f, 6f),
                    new SimExtraParam("Fall", () => _simRenderer.Ring3FallSeconds, v => _simRenderer.Ring3FallSeconds = v, 1.5f, 0.05f, 6f)
                },
                null, 0f,
                null, null,
                "Animate", true));
            // Ring 4 is slot 2 and has the same shape as the rings above; only its 1.2 second rise
            // and fall defaults differ. Width writes RingThicknessScale[2] directly, with a
            // default of 1 inside the range 0.1 to 5.
            list.Add(new SimElementDescriptor("Ring 4",
                true,
                () => _simRenderer.RingMasterScale[2],
                v => _simRenderer.RingMasterScale[2] = v,
                null, null,
                () => GpuParticleRenderer.RingBaseMaxHeight[2] * _simRenderer.RingLengthScale[2] * _simRenderer.RingMasterScale[2] * _simRenderer.GroupsMasterScale,
                px => _simRenderer.RingMasterScale[2] = ul(px, GpuParticleRenderer.RingBaseMaxHeight[2] * _simRenderer.RingLengthScale[2] * _simRenderer.GroupsMasterScale),
                new SimExtraParam[]
                {
                    new SimExtraParam("Width", () => _simRenderer.RingThicknessScale[2], x => _simRenderer.RingThicknessScale[2] = x, 1f, 0.1f, 5f),
                    new SimExtraParam("Gap", () => _simRenderer.RingSpacing * _simRenderer.RingSpacingMultiplier[2], v => _simRenderer.RingSpacingMultiplier[2] = ul(v, _simRenderer.RingSpacing), _simRenderer.RingSpacing, 0.5f, 30f),
                    new SimExtraParam("Rise", () => _simRenderer.Ring4RiseSeconds, v => _simRenderer.Ring4RiseSeconds = v, 1.2f, 0.05f, 6f),
                    new SimExtraParam("Fall", () => _simRenderer.Ring4FallSeconds, v => _simRenderer.Ring4FallSeconds = v, 1.2f, 0.05f, 6f)
                },
                null, 0f,
                null, null,
                "Animate", true));
            // Ring 5 is slot 3 and has no Gap slider, so RingSpacingMultiplier[3] is never written
            // from this list; it exposes only Width, Rise and Fall.
            list.Add(new SimElementDescriptor("Ring 5",
                true,
                () => _simRenderer.RingMasterScale[3],
                v => _simRenderer.RingMasterScale[3] = v,
                null, null,
                () => GpuParticleRenderer.RingBaseMaxHeight[3] * _simRenderer.RingLengthScale[3] * _simRenderer.RingMasterScale[3] * _simRenderer.GroupsMasterScale,
                px => _simRenderer.RingMasterScale[3] = ul(px, GpuParticleRenderer.RingBaseMaxHeight[3] * _simRenderer.RingLengthScale[3] * _simRenderer.GroupsMasterScale),
                new SimExtraParam[]
                {
                    new SimExtraParam("Width", () => _simRenderer.RingThicknessScale[3], x => _simRenderer.RingThicknessScale[3] = x, 1f, 0.1f, 5f),
                    new SimExtraParam("Rise", () => _simRenderer.Ring5RiseSeconds, v => _simRenderer.Ring5RiseSeconds = v, 1f, 0.05f, 6f),
                    new SimExtraParam("Fall", () => _simRenderer.Ring5FallSeconds, v => _simRenderer.Ring5FallSeconds = v, 1f, 0.05f, 6f)
                },
                null, 0f,
                null, null,
                "Animate", true));
            // Sweep height uses a fixed 150 pixel base times its length, master and group scales.
            // With length 1, master 1 and group 0.8, that is 120 px, and typing 120 back hands ul
            // 120 and the product 150 × 1 × 0.8 = 120. Ring 1 Edge + writes both SweepEdgeOffsetPx
            // and SweepEdgeOffsetPxB but reads back only the first. The toggle binds to
            // SweepOpposing, labelled Opposing Direction, with a false default.
            list.Add(new SimElementDescriptor("Sweep",
                true,
                () => _simRenderer.SweepMasterScale,
                v => _simRenderer.SweepMasterScale = v,
                null, null,
                () => 150f * _simRenderer.SweepLengthScale * _simRenderer.SweepMasterScale * _simRenderer.GroupsMasterScale,
                px => _simRenderer.SweepMasterScale = ul(px, 150f * _simRenderer.SweepLengthScale * _simRenderer.GroupsMasterScale),
                new SimExtraParam[]
                {
                    new SimExtraParam("Ring 1 Edge +", () => _simRenderer.SweepEdgeOffsetPx, v => { _simRenderer.SweepEdgeOffsetPx = v; _simRenderer.SweepEdgeOffsetPxB = v; }, 5f, -50f, 100f),
                    new SimExtraParam("Width", () => _simRenderer.SweepThicknessScale, x => _simRenderer.SweepThicknessScale = x, 0.4f, 0.1f, 5f),
                    new SimExtraParam("Edge-to-Edge", () => _simRenderer.SweepEdgeToEdgeSecondsLong, v => _simRenderer.SweepEdgeToEdgeSecondsLong = v, 1f, 0.5f, 15f),
                    new SimExtraParam("Short Distance", () => _simRenderer.SweepAmplitudeDegreesShort, v => _simRenderer.SweepAmplitudeDegreesShort = v, 10f, 0f, 45f),
                    new SimExtraParam("Long Distance", () => _simRenderer.SweepAmplitudeDegreesLong, v => _simRenderer.SweepAmplitudeDegreesLong = v, 9.5f, 0f, 45f),
                    new SimExtraParam("Mist Start", () => _simRenderer.SweepMistLifeScale, v => _simRenderer.SweepMistLifeScale = v, 1.2506202f, 0.1f, 2f),
                    new SimExtraParam("Mist Length", () => _simRenderer.SweepMistCastOffSeconds, v => _simRenderer.SweepMistCastOffSeconds = v, 7.318605f, 0f, 12f),
                    new SimExtraParam("Density", () => _simRenderer.SweepSpawnRateMultiplier, v => _simRenderer.SweepSpawnRateMultiplier = v, 12f, 0.5f, 20f),
                    new SimExtraParam("Scatter", () => _simRenderer.SweepJitterScale, x => _simRenderer.SweepJitterScale = x, 3.899f, 0.5f, 90f),
                    new SimExtraParam("Rise", () => _simRenderer.SweepRiseSeconds, v => _simRenderer.SweepRiseSeconds = v, 1.5f, 0.05f, 6f),
                    new SimExtraParam("Fall", () => _simRenderer.SweepFallSeconds, v => _simRenderer.SweepFallSeconds = v, 2.5331783f, 0.05f, 6f)
                },
                null, 0f,
                () => _simRenderer.SweepOpposing,
                v => _simRenderer.SweepOpposing = v,
                "Opposing Direction", false));
            // Candelabra height reads only CandelabraHeight[0] and CandelabraLengthScale[0], so
            // the shown pixels follow the first entry of each array while the master scale is a
            // single value. Gap and Spread each write a field and its B twin together but read
            // back only the non-B field. Gap ranges from -100 to 100 and Spread from -20 to 20, so
            // both can go negative.
            list.Add(new SimElementDescriptor("Candelabra",
                true,
                () => _simRenderer.CandelabraMasterScale,
                v => _simRenderer.CandelabraMasterScale = v,
                null, null,
                () => GpuParticleRenderer.CandelabraHeight[0] * _simRenderer.CandelabraLengthScale[0] * _simRenderer.CandelabraMasterScale * _simRenderer.GroupsMasterScale,
                px => _simRenderer.CandelabraMasterScale = ul(px, GpuParticleRenderer.CandelabraHeight[0] * _simRenderer.CandelabraLengthScale[0] * _simRenderer.GroupsMasterScale),
                new SimExtraParam[]
                {
                    new SimExtraParam("Gap", () => _simRenderer.CandelabraMirrorGapExtra, v => { _simRenderer.CandelabraMirrorGapExtra = v; _simRenderer.CandelabraMirrorGapExtraB = v; }, -14.414842f, -100f, 100f),
                    new SimExtraParam("Spread", () => _simRenderer.CandelabraSeparationExtra, v => { _simRenderer.CandelabraSeparationExtra = v; _simRenderer.CandelabraSeparationExtraB = v; }, 1.5399637f, -20f, 20f),
                    new SimExtraParam("Width", () => _simRenderer.CandelabraThicknessScale, x => _simRenderer.CandelabraThicknessScale = x, 1f, 0.1f, 5f),
                    new SimExtraParam("Rise", () => _simRenderer.CandelabraRiseSeconds, v => _simRenderer.CandelabraRiseSeconds = v, 1.8f, 0.05f, 6f),
                    new SimExtraParam("Fall", () => _simRenderer.CandelabraFallSeconds, v => _simRenderer.CandelabraFallSeconds = v, 1f, 0.05f, 6f)
                },
                null, 0f,
                null, null,
                "Animate", true));
            // From here on the second argument is false, and each element supplies OffsetX getters
            // and setters. Bazooka height is 530 px times BazookaLengthScale, so a scale of 1.5
            // shows 795 px; the pixel setter hands ul the value and 530 and writes the length
            // scale, because this element has no master scale. Bottom edits BazookaOffsetY, which
            // is also the vertical position getter, so both controls show the same value. The
            // horizontal default is DefaultPositionOffsetX[3], read once when the list is built.
            list.Add(new SimElementDescriptor("Bazooka",
                false,
                () => _simRenderer.BazookaLengthScale,
                v => _simRenderer.BazookaLengthScale = v,
                () => _simRenderer.BazookaOffsetX,
                v => _simRenderer.BazookaOffsetX = v,
                () => 530f * _simRenderer.BazookaLengthScale,
                px => _simRenderer.BazookaLengthScale = ul(px, 530f),
                new SimExtraParam[]
                {
                    new SimExtraParam("Gap", () => _simRenderer.BazookaSpacing, x => _simRenderer.BazookaSpacing = x, 874.86f, 0f, 2000f),
                    new SimExtraParam("Tilt", () => _simRenderer.BazookaAngleDegrees, x => _simRenderer.BazookaAngleDegrees = x, 30f, 0f, 89f),
                    new SimExtraParam("Arc", () => _simRenderer.BazookaDistanceScale, x => _simRenderer.BazookaDistanceScale = x, 1f, 0f, 3f),
                    new SimExtraParam("Bend", () => _simRenderer.BazookaGravityScale, x => _simRenderer.BazookaGravityScale = x, 1f, 0.2f, 3f),
                    new SimExtraParam("Scatter", () => _simRenderer.BazookaJitterScale, x => _simRenderer.BazookaJitterScale = x, 1f, 0f, 20f),
                    new SimExtraParam("Length", () => _simRenderer.BazookaLifeSeconds, x => _simRenderer.BazookaLifeSeconds = x, 0.72f, 0.02f, 5f),
                    new SimExtraParam("Bottom", () => _simRenderer.BazookaOffsetY, x => _simRenderer.BazookaOffsetY = x, 0f, -200f, 200f),
                    new SimExtraParam("Width", () => _simRenderer.BazookaThicknessScale, x => _simRenderer.BazookaThicknessScale = x, 1.6f, 0.1f, 5f),
                    new SimExtraParam("Density", () => _simRenderer.BazookaSpawnRateMultiplier, x => _simRenderer.BazookaSpawnRateMultiplier = x, 1f, 0.5f, 6f),
                    new SimExtraParam("Rise", () => _simRenderer.BazookaRiseSeconds, v => _simRenderer.BazookaRiseSeconds = v, 1.5f, 0.05f, 6f),
                    new SimExtraParam("Fall", () => _simRenderer.BazookaFallSeconds, v => _simRenderer.BazookaFallSeconds = v, 1.5f, 0.05f, 6f)
                },
                () => _simRenderer.BazookaOffsetY, GpuParticleRenderer.DefaultPositionOffsetX[3],
                null, null,
                "Animate", true));
            // Helix uses a 350 px base, so a scale of 0.5 shows 175 px. Here Width sets
            // HelixRadius (5 to 150) and Thickness sets HelixThicknessScale; every other element
            // uses Width for its thickness scale instead. Helix shares DefaultPositionOffsetX[3]
            // as its horizontal default.
            list.Add(new SimElementDescriptor("Helix",
                false,
                () => _simRenderer.HelixLengthScale,
                v => _simRenderer.HelixLengthScale = v,
                () => _simRenderer.HelixOffsetX,
                v => _simRenderer.HelixOffsetX = v,
                () => 350f * _simRenderer.HelixLengthScale,
                px => _simRenderer.HelixLengthScale = ul(px, 350f),
                new SimExtraParam[]
                {
                    new SimExtraParam("Width", () => _simRenderer.HelixRadius, x => _simRenderer.HelixRadius = x, 21.274237f, 5f, 150f),
                    new SimExtraParam("Bottom", () => _simRenderer.HelixOffsetY, x => _simRenderer.HelixOffsetY = x, 0f, -200f, 200f),
                    new SimExtraParam("Thickness", () => _simRenderer.HelixThicknessScale, x => _simRenderer.HelixThicknessScale = x, 1f, 0.1f, 5f),
                    new SimExtraParam("Rise", () => _simRenderer.HelixRiseSeconds, v => _simRenderer.HelixRiseSeconds = v, 2.3f, 0.05f, 6f),
                    new SimExtraParam("Fall", () => _simRenderer.HelixFallSeconds, v => _simRenderer.HelixFallSeconds = v, 3f, 0.05f, 6f)
                },
                () => _simRenderer.HelixOffsetY, GpuParticleRenderer.DefaultPositionOffsetX[3],
                null, null,
                "Animate", true));
            // Doves height is 250 px times DovesLengthScale. The vertical position getter reports
            // DovesOffsetY shifted by -5, so a Bottom of 0 reads as -5 there, while Bottom itself
            // shows the raw offset. Cyclone Tilt writes CycloneOuterTiltDegrees, a renderer
            // property not named after doves, within 0 to 25.
            list.Add(new SimElementDescriptor("Doves",
                false,
                () => _simRenderer.DovesLengthScale,
                v => _simRenderer.DovesLengthScale = v,
                () => _simRenderer.DovesOffsetX,
                v => _simRenderer.DovesOffsetX = v,
                () => 250f * _simRenderer.DovesLengthScale,
                px => _simRenderer.DovesLengthScale = ul(px, 250f),
                new SimExtraParam[]
                {
                    new SimExtraParam("Gap", () => _simRenderer.DovesSpacing, x => _simRenderer.DovesSpacing = x, 376.9982f, 0f, 1000f),
                    new SimExtraParam("Bottom", () => _simRenderer.DovesOffsetY, x => _simRenderer.DovesOffsetY = x, 0f, -200f, 200f),
                    new SimExtraParam("Width", () => _simRenderer.DovesThicknessScale, x => _simRenderer.DovesThicknessScale = x, 1f, 0.1f, 5f),
                    new SimExtraParam("Rise", () => _simRenderer.DovesRiseSeconds, v => _simRenderer.DovesRiseSeconds = v, 1.5f, 0.05f, 6f),
                    new SimExtraParam("Fall", () => _simRenderer.DovesFallSeconds, v => _simRenderer.DovesFallSeconds = v, 1.5f, 0.05f, 6f),
                    new SimExtraParam("Cyclone Tilt", () => _simRenderer.CycloneOuterTiltDegrees, x => _simRenderer.CycloneOuterTiltDegrees = x, 12f, 0f, 25f)
                },
                () => -5f + _simRenderer.DovesOffsetY, GpuParticleRenderer.DefaultPositionOffsetX[3],
                null, null,
                "Animate", true));
            // Peacock height is 375 px times PeacockLengthScale[6] times PeacockMasterScale, so
            // only element 6 of the length array affects the shown pixels. For example, element 6
            // at 1.2 with a master of 1 gives 450 px. The pixel setter writes PeacockMasterScale
            // and leaves the length array alone.
            list.Add(new SimElementDescriptor("Peacock",
                false,
                () => _simRenderer.PeacockMasterScale,
                v => _simRenderer.PeacockMasterScale = v,
                () => _simRenderer.PeacockOffsetX,
                v => _simRenderer.PeacockOffsetX = v,
                () => 375f * _simRenderer.PeacockLengthScale[6] * _simRenderer.PeacockMasterScale,
                px => _simRenderer.PeacockMasterScale = ul(px, 375f * _simRenderer.PeacockLengthScale[6]),
                new SimExtraParam[]
                {
                    new SimExtraParam("Bottom", () => _simRenderer.PeacockOffsetY, x => _simRenderer.PeacockOffsetY = x, 0f, -200f, 200f),
                    new SimExtraParam("Width", () => _simRenderer.PeacockThicknessScale, x => _simRenderer.PeacockThicknessScale = x, 1f, 0.1f, 5f),
                    new SimExtraParam("Rise", () => _simRenderer.PeacockRiseSeconds, v => _simRenderer.PeacockRiseSeconds = v, 1.2f, 0.05f, 6f),
                    new SimExtraParam("Fall", () => _simRenderer.PeacockFallSeconds, v => _simRenderer.PeacockFallSeconds = v, 3f, 0.05f, 6f)
                },
                () => _simRenderer.PeacockOffsetY, GpuParticleRenderer.DefaultPositionOffsetX[3],
                null, null,
                "Animate", true));
            // Spout height is 580 px times SpoutLengthScale, so a scale of 1 reads 580 px. Width
            // starts near 2 (1.9960246) within 0.1 to 5. Rise defaults to 2.1 seconds and Fall to
            // 0.5 seconds, both within 0.05 to 6.
            list.Add(new SimElementDescriptor("Spout",
                false,
                () => _simRenderer.SpoutLengthScale,
                v => _simRenderer.SpoutLengthScale = v,
                () => _simRenderer.SpoutOffsetX,
                v => _simRenderer.SpoutOffsetX = v,
                () => 580f * _simRenderer.SpoutLengthScale,
                px => _simRenderer.SpoutLengthScale = ul(px, 580f),
                new SimExtraParam[]
                {
                    new SimExtraParam("Bottom", () => _simRenderer.SpoutOffsetY, x => _simRenderer.SpoutOffsetY = x, 0f, -200f, 200f),
                    new SimExtraParam("Width", () => _simRenderer.SpoutThicknessScale, x => _simRenderer.SpoutThicknessScale = x, 1.9960246f, 0.1f, 5f),
                    new SimExtraParam("Rise", () => _simRenderer.SpoutRiseSeconds, v => _simRenderer.SpoutRiseSeconds = v, 2.1f, 0.05f, 6f),
                    new SimExtraParam("Fall", () => _simRenderer.SpoutFallSeconds, v => _simRenderer.SpoutFallSeconds = v, 0.5f, 0.05f, 6f)
                },
                () => _simRenderer.SpoutOffsetY, GpuParticleRenderer.DefaultPositionOffsetX[3],
                null, null,
                "Animate", true));
            // Wave height is 240 px times WaveLengthScale. Its Rise range is 0.02 to 3 and its
            // Fall range 0.02 to 1, narrower than the 0.05 to 6 seconds used by every other
            // element. It is the only free-standing element whose horizontal default is 0 rather
            // than DefaultPositionOffsetX[3]. Its vertical getter subtracts 5 as Doves does, and
            // its Animate toggle binds to WaveAnimate with a true default.
            list.Add(new SimElementDescriptor("Wave",
                false,
                () => _simRenderer.WaveLengthScale,
                v => _simRenderer.WaveLengthScale = v,
                () => _simRenderer.WaveOffsetX,
                v => _simRenderer.WaveOffsetX = v,
                () => 240f * _simRenderer.WaveLengthScale,
                px => _simRenderer.WaveLengthScale = ul(px, 240f),
                new SimExtraParam[]
                {
                    new SimExtraParam("Width", () => _simRenderer.WaveThicknessScale, x => _simRenderer.WaveThicknessScale = x, 2f, 0.1f, 5f),
                    new SimExtraParam("Spread", () => _simRenderer.WaveSpreadScale, x => _simRenderer.WaveSpreadScale = x, 1f, 0.1f, 3f),
                    new SimExtraParam("Bottom", () => _simRenderer.WaveOffsetY, x => _simRenderer.WaveOffsetY = x, 0f, -200f, 200f),
                    new SimExtraParam("Density", () => _simRenderer.WaveSpawnRateMultiplier, x => _simRenderer.WaveSpawnRateMultiplier = x, 1f, 0.5f, 6f),
                    new SimExtraParam("Scatter", () => _simRenderer.WaveJitterScale, x => _simRenderer.WaveJitterScale = x, 6f, 0.5f, 20f),
                    new SimExtraParam("Rise", () => _simRenderer.WaveRiseSeconds, v => _simRenderer.WaveRiseSeconds = v, 0.2f, 0.02f, 3f),
                    new SimExtraParam("Fall", () => _simRenderer.WaveFallSeconds, v => _simRenderer.WaveFallSeconds = v, 0.3f, 0.02f, 1f)
                },
                () => -5f + _simRenderer.WaveOffsetY, 0f,
                () => _simRenderer.WaveAnimate,
                v => _simRenderer.WaveAnimate = v,
                "Animate", true));
            // The list is not stored here, so each call hands back new descriptor objects that are
            // bound through the same _simRenderer field.
            return list;
        }
    }
}
