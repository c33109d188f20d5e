/*
 * Simulates a cloth hanging from its top row as a grid of points moved by Verlet integration and
 * held together by distance links. Reset must run first: it lays out the points through the origin
 * callback and builds straight and diagonal links. Step integrates the free points, re-pins the
 * top row from the pin callback and then relaxes the links. Velocity is implicit as _pos minus
 * _old, which is the gap ApplyDropImpulse sets and Kinetic measures.
 */
using System.Numerics;

namespace EltaZa.Core.Physics;

/// <summary>
/// 11x7 Verlet spring grid.
/// </summary>
public sealed class ClothSimulation
{
    private const int ClothCols = ClothGrid.Cols;
    private const int ClothRows = ClothGrid.Rows;

    public Vector2 Gravity { get; set; }
    public double Damping { get; set; } = 0.985;

    /// <summary>
    /// Indexed r * ClothCols + c, so the first ClothCols entries are the pinned top row.
    /// </summary>
    private Vector2[] _pos = Array.Empty<Vector2>();
    private Vector2[] _old = Array.Empty<Vector2>();
    private readonly List<Link> _links = new();

    private readonly record struct Link(int A, int B, double Rest, bool Shear);

    public IReadOnlyList<Vector2> Positions => _pos;

    /// <summary>
    /// Sums the per-axis movement of every point over the last step, a measure of motion rather
    /// than energy; pinned points add zero after Step because their old and new positions are
    /// equal.
    /// </summary>
    public double Kinetic
    {
        get
        {
            double sum = 0;
            for (int i = 0; i < _pos.Length; i++)
            {
                var p = _pos[i];
                var o = _old[i];
                sum += Math.Abs(p.X - o.X) + Math.Abs(p.Y - o.Y);
            }
            return sum;
        }
    }

    public ClothSimulation(Vector2 gravity) => Gravity = gravity;

    public void Reset(double width, double height, Func<int, int, Vector2> origin)
    {
        int total = ClothCols * ClothRows;
        _pos = new Vector2[total];
        _old = new Vector2[total];

        int Idx(int r, int c) => r * ClothCols + c;

        // Rest lengths come from width and height alone, so if origin spaces the points
        // differently the links start out strained and Step pulls them toward this spacing.
        double cellW = width / (ClothCols - 1);
        double cellH = height / (ClothRows - 1);

        for (int r = 0; r < ClothRows; r++)
        {
            for (int c = 0; c < ClothCols; c++)
            {
                var p = origin(c, r);
                int i = r * ClothCols + c;
                _pos[i] = p;
                _old[i] = p;
            }
        }

        _links.Clear();
        double diagRest = Math.Sqrt(cellW * cellW + cellH * cellH);

        for (int r = 0; r < ClothRows; r++)
        {
            for (int c = 0; c < ClothCols; c++)
            {
                if (c < ClothCols - 1)
                    _links.Add(new Link(Idx(r, c), Idx(r, c + 1), cellW, false));
                if (r < ClothRows - 1)
                    _links.Add(new Link(Idx(r, c), Idx(r + 1, c), cellH, false));
                if (c < ClothCols - 1 && r < ClothRows - 1)
                {
                    _links.Add(new Link(Idx(r, c), Idx(r + 1, c + 1), diagRest, true));
                    _links.Add(new Link(Idx(r, c + 1), Idx(r + 1, c), diagRest, true));
                }
            }
        }
    }

    public void ApplyDropImpulse(float dx = 5f, float dy = -6f)
    {
        for (int r = 1; r < ClothRows; r++)
        {
            // f rises to 1 at the bottom row, so lower rows get stronger kicks. Setting _old
            // rather than _pos makes the next Step read the gap as velocity, which gives the
            // bottom row dy (-6 by default) in Y.
            float f = r / (float)(ClothRows - 1);
            for (int c = 0; c < ClothCols; c++)
            {
                int i = r * ClothCols + c;
                if (i >= _pos.Length) continue;
                float offset = (float)(Math.Sin(r * 0.45)) * f;
                _old[i] = new Vector2(_pos[i].X - dx * offset, _pos[i].Y - dy * f);
            }
        }
    }

    public void Step(double dt, Func<int, Vector2> pin)
    {
        if (_pos.Length == 0) return;
        const int iterations = 2;
        // Each Step runs two substeps of half dt: with dt = 0.016, each substep adds Gravity times
        // 0.000064, and damping is applied once per substep.
        float dtArg = (float)(dt / iterations);
        float damping = (float)Damping;
        var gDelta = Gravity * (dtArg * dtArg);

        for (int iter = 0; iter < iterations; iter++)
        {
            for (int i = ClothCols; i < _pos.Length; i++)
            {
                var current = _pos[i];
                var velocity = (current - _old[i]) * damping;
                _old[i] = current;
                _pos[i] = current + velocity + gDelta;
            }

            for (int c = 0; c < ClothCols; c++)
            {
                var p = pin(c);
                _pos[c] = p;
                _old[c] = p;
            }

            for (int relax = 0; relax < 6; relax++)
            {
                foreach (var link in _links)
                {
                    var dxy = _pos[link.B] - _pos[link.A];
                    double dist = Math.Max(0.0001, Math.Sqrt(dxy.X * dxy.X + dxy.Y * dxy.Y));
                    double delta = dist - link.Rest;

                    // Stretching is corrected much harder than compression so the cloth can
                    // buckle, and the shear diagonals are softer than the straight links.
                    double resist = dist > link.Rest
                        ? (link.Shear ? 0.5 : 1.0)
                        : (link.Shear ? 0.05 : 0.15);

                    // Each free end takes half the correction, or all of it when the other end is
                    // pinned. Example: rest 10 at dist 12 gives pct 2/12*0.5, a nudge of length 1
                    // per end, which restores 10. Links update positions in place, so later links
                    // see earlier moves.
                    float pct = (float)((delta / dist) * 0.5 * resist);
                    var nudge = dxy * pct;
                    bool aPinned = link.A < ClothCols;
                    bool bPinned = link.B < ClothCols;

                    if (!aPinned) _pos[link.A] += bPinned ? nudge * 2f : nudge;
                    if (!bPinned) _pos[link.B] -= aPinned ? nudge * 2f : nudge;
                }
            }
        }
    }
}
