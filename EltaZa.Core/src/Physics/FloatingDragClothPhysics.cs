/*
 * Simulates a picture-sized cloth that hangs from a cursor-following pivot and swings as the pivot
 * moves. Reset sizes the sheet from the image, lays it out below the pivot and stores the time and
 * pivot that Step then measures against, so Reset is expected to run first. Each Step turns pivot
 * motion into a smoothed acceleration. That acceleration drives a damped pendulum angle, which
 * tilts the pinned top row before the cloth advances. Vertex positions are then copied into
 * window-local coordinates in LocalPoints.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace EltaZa.Core.Physics;

/// <summary>Floating cloth window: 6x10 sheet attached to pinned top edge, swings with real cursor motion.</summary>
public sealed class FloatingDragClothPhysics
{
    readonly ClothSimulation _cloth = new(new Vector2(0f, 1400f));
    double _clothW = 90;
    double _clothH = 140;
    Vector2 _prevPivot;
    Vector2 _prevVel;
    double _lastTimeSeconds;
    double _theta;
    double _omega;

    public double WindowSizeDip { get; } = 520;
    public double ClothWidth => _clothW;
    public double ClothHeight => _clothH;
    public IReadOnlyList<Vector2> LocalPoints => _localPoints;

    readonly Vector2[] _localPoints = new Vector2[ClothGrid.VertexCount];

    public void Reset(Vector2 pivotScreenDip, double imageWidth, double imageHeight, double timeSeconds)
    {
        if (imageWidth > 0 && imageHeight > 0)
        {
            // Scales uniformly into a 156 by 236 box; e.g. 312 by 236 gives fit = min(0.5, 1) =
            // 0.5, so 156 by 118. Non-positive sizes keep the previous dimensions.
            double fit = Math.Min(156.0 / imageWidth, 236.0 / imageHeight);
            _clothW = Math.Max(48, imageWidth * fit);
            _clothH = Math.Max(48, imageHeight * fit);
        }

        _theta = 0;
        _omega = 0;
        _prevPivot = pivotScreenDip;
        _prevVel = Vector2.Zero;
        _lastTimeSeconds = timeSeconds;

        double dx = _clothW / (ClothGrid.Cols - 1);
        double dy = _clothH / (ClothGrid.Rows - 1);
        // Lays the grid out centred horizontally on the pivot with its top row 22 below it, which
        // is where PinnedPoint puts the pins when the angle is zero.
        _cloth.Reset(_clothW, _clothH, (c, r) =>
            new Vector2((float)(pivotScreenDip.X + c * dx - _clothW / 2),
                        (float)(pivotScreenDip.Y + 22 + r * dy)));
        PublishLocalPoints(pivotScreenDip);
    }

    public void Step(Vector2 pivotScreenDip, double timeSeconds)
    {
        // Clamps the frame time to between 1/240 and 1/30 s; a 0.1 s stall counts as 1/30 s, so
        // the velocity and acceleration below stay bounded.
        double dt = Math.Clamp(timeSeconds - _lastTimeSeconds, 1.0 / 240.0, 1.0 / 30.0);
        _lastTimeSeconds = timeSeconds;

        double vx = (pivotScreenDip.X - _prevPivot.X) / dt;
        double vy = (pivotScreenDip.Y - _prevPivot.Y) / dt;
        _prevPivot = pivotScreenDip;

        // Smooths velocity by keeping 35% of the previous value and blending in 65% of the new
        // one. The acceleration is 0.7 times that change over dt, clamped to ±60000.
        double fVx = _prevVel.X * 0.35 + vx * 0.65;
        double fVy = _prevVel.Y * 0.35 + vy * 0.65;
        double ax = Math.Clamp(0.7 * (fVx - _prevVel.X) / dt, -60000, 60000);
        double ay = Math.Clamp(0.7 * (fVy - _prevVel.Y) / dt, -60000, 60000);
        _prevVel = new Vector2((float)fVx, (float)fVy);

        // Four substeps of a damped pendulum. The effective pull is gravity 2600 minus the pivot's
        // acceleration, 95 acts as the arm length, and -2ω bleeds off swing. Yanking the pivot
        // right (ax > 0) therefore pushes the angle the other way.
        double subDt = dt / 4.0;
        for (int i = 0; i < 4; i++)
        {
            double ex = -ax;
            double ey = 2600.0 - ay;
            double accel = (ex * Math.Cos(_theta) - ey * Math.Sin(_theta)) / 95.0 - 2 * _omega;
            _omega += accel * subDt;
            _theta += _omega * subDt;
        }

        _cloth.Step(dt, col => PinnedPoint(col, pivotScreenDip));
        PublishLocalPoints(pivotScreenDip);
    }

    Vector2 PinnedPoint(int col, Vector2 pivot)
    {
        // At θ = 0, pinX is (0, 1) and pinY is (1, 0), so the pins sit 22 below the pivot. sa runs
        // from -0.5 at column 0 to 0.5 at column 6, spreading the pins across the cloth width.
        var pinX = new Vector2((float)Math.Sin(_theta), (float)Math.Cos(_theta));
        var pinY = new Vector2((float)Math.Cos(_theta), (float)(-Math.Sin(_theta)));
        float sa = col / (float)(ClothGrid.Cols - 1) - 0.5f;
        return pivot + pinX * 22 + pinY * (sa * (float)_clothW);
    }

    void PublishLocalPoints(Vector2 pivot)
    {
        // Shifts positions so the pivot lands at the window centre; with 520 that is (260, 260).
        float half = (float)(WindowSizeDip / 2);
        var pts = _cloth.Positions;
        for (int i = 0; i < pts.Count && i < _localPoints.Length; i++)
            _localPoints[i] = new Vector2(pts[i].X - pivot.X + half, pts[i].Y - pivot.Y + half);
    }
}
