/*
 * Runs a cloth sheet hanging from a row of fixed pins and reports when its motion has died down.
 * Configure must run with positive sizes first; until then the pin array is empty, and
 * TriggerDropImpulse and StepTick do nothing. TriggerDropImpulse or SetActive start animation, and
 * the caller then calls StepTick at a fixed 1/60 s step until it returns false.
 * BuildTriangleIndices supplies the matching mesh topology for rendering.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace EltaZa.Core.Physics;

/// <summary>
/// Hanging sheet: 6x10 cloth hangs from 7 fixed pins along y=0, simulates at 60 Hz until settled.
/// A drop impulse activates the sheet and makes it swing.
/// </summary>
public sealed class HangingClothController
{
    public const double PadX = 14;
    public const double PadBottom = 14;

    readonly ClothSimulation _sim = new(new Vector2(0f, 1400f));
    Vector2[] _pins = Array.Empty<Vector2>();
    double _width;
    double _height;
    bool _isActive;
    int _quietTicks;
    int _restingTicks;
    double _activeSinceSeconds;

    public IReadOnlyList<Vector2> Points => _sim.Positions;
    public bool IsAnimating { get; private set; }

    public void Configure(double width, double height)
    {
        if (width <= 0 || height <= 0) return;
        // Skips sizes within 0.01 of the current ones, so repeated layout passes do not reset a
        // sheet that is in motion.
        if (Math.Abs(_width - width) < 0.01 && Math.Abs(_height - height) < 0.01) return;

        _width = width;
        _height = height;

        // Columns span the full width across Cols - 1 gaps and rows the full height across Rows - 1,
        // e.g. 140 high gives dy = 14.
        double dx = width / (ClothGrid.Cols - 1);
        double dy = height / (ClothGrid.Rows - 1);
        double x0 = PadX;
        // Pins match the top-row vertex positions, offset by PadX.
        _pins = new Vector2[ClothGrid.Cols];
        for (int c = 0; c < ClothGrid.Cols; c++)
            _pins[c] = new Vector2((float)(x0 + c * dx), 0f);

        _sim.Reset(width, height, (c, r) =>
            new Vector2((float)(x0 + c * dx), (float)(r * dy)));
    }

    public void TriggerDropImpulse(double currentTimeSeconds)
    {
        if (_pins.Length == 0) return;
        _sim.ApplyDropImpulse(4.5f, -5.5f);
        SetActive(true, currentTimeSeconds);
    }

    public void SetActive(bool active, double currentTimeSeconds)
    {
        // The start time is recorded only on an inactive-to-active transition, so repeated drops
        // while active do not restart the wiggle or the 3 s limit.
        if (active && !_isActive)
            _activeSinceSeconds = currentTimeSeconds;
        _isActive = active;
        _restingTicks = 0;
        _sim.Damping = active ? 0.97 : 0.90;
        _quietTicks = 0;
        IsAnimating = true;
    }

    /// <summary>Advance one 16.67 ms tick. Returns true while still animating.</summary>
    public bool StepTick(double currentTimeSeconds)
    {
        if (_pins.Length == 0)
        {
            IsAnimating = false;
            return false;
        }

        double t = currentTimeSeconds - _activeSinceSeconds;
        // Adds sideways gravity that oscillates at 5 rad/s and fades linearly to zero over 1 s. At
        // t = 0.5 it is 0.5 × sin(2.5) × 1200 ≈ 359; after 1 s it is 0.
        float wiggle = _isActive
            ? (float)(Math.Max(0, 1.0 - t / 1.0) * Math.Sin(t * 5.0) * 1200.0)
            : 0f;

        _sim.Gravity = new Vector2(wiggle, 1400f);
        _sim.Step(1.0 / 60.0, c => _pins[c]);

        // Any tick with Kinetic at 0.5 or more resets the counter. Settling therefore needs 21
        // consecutive quiet ticks.
        _quietTicks = _sim.Kinetic < 0.5 ? _quietTicks + 1 : 0;
        bool settled = _quietTicks > 20;

        // Active motion stops once settled or after 3 s. Inactive motion stops once settled or
        // after more than 120 resting ticks, about two seconds at 60 Hz.
        if ((_isActive && (settled || t > 3.0)) ||
            (!_isActive && (settled || _restingTicks > 120)))
        {
            IsAnimating = false;
            return false;
        }

        if (!_isActive) _restingTicks++;
        return true;
    }

    /// <summary>
    /// Splits each grid quad into two triangles, i0-i1-i2 and i1-i3-i2. For r = 0, c = 0 this gives
    /// 0, 1, 7 and 1, 8, 7. All 77 indices fit in a ushort.
    /// </summary>
    public static ushort[] BuildTriangleIndices()
    {
        // 10 rows x 6 quads x 6 indices = 360
        var idx = new ushort[(ClothGrid.Rows - 1) * (ClothGrid.Cols - 1) * 6];
        int o = 0;
        for (int r = 0; r < ClothGrid.Rows - 1; r++)
            for (int c = 0; c < ClothGrid.Cols - 1; c++)
            {
                ushort i0 = (ushort)(r * ClothGrid.Cols + c);
                ushort i1 = (ushort)(i0 + 1);
                ushort i2 = (ushort)(i0 + ClothGrid.Cols);
                ushort i3 = (ushort)(i0 + ClothGrid.Cols + 1);
                idx[o++] = i0; idx[o++] = i1; idx[o++] = i2;
                idx[o++] = i1; idx[o++] = i3; idx[o++] = i2;
            }
        return idx;
    }
}
