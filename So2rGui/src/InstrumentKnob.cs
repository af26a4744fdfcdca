/*
 * Draws a rotary value control and handles the input that changes it. Vertical dragging and the
 * mouse wheel both feed the Value setter, which clamps, stores, repaints and then raises
 * ValueChanged. OnPaint rebuilds everything from fields on each repaint: a 270-degree track, the
 * value arc, optional mono or stereo level arcs, the knob disc, the pointer line and the number.
 * Level arcs take their colours from GetVuColor, which blends between the low, mid and high
 * colours at two thresholds. The level setters request a repaint only when the matching meter mode
 * is on screen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace So2rGui;

public sealed class InstrumentKnob : Control
{
    /// <summary>
    /// Assigned only through Value or its initial zero, so it lies within Minimum..Maximum as they
    /// stood at the time of assignment.
    /// </summary>
    private int _value;

    /// <summary>
    /// Changing either bound later does not re-clamp _value; OnPaint clamps the drawn fraction
    /// instead, so drawing stays on the scale.
    /// </summary>
    private int _minimum = 0;
    private int _maximum = 100;

    /// <summary>
    /// Every level field holds a 0..1 fraction of the full 270-degree sweep.
    /// </summary>
    private float _vuLevel = 0f;

    private float _vuLevelLeft = 0f;
    private float _vuLevelRight = 0f;

    private Color _vuColorLow = Color.FromArgb(0, 200, 0);
    private Color _vuColorMid = Color.FromArgb(220, 200, 0);
    private Color _vuColorHigh = Color.FromArgb(220, 60, 60);
    /// <summary>
    /// Fractions where colour blending switches from low-to-mid to mid-to-high; at or above
    /// _vuRedThreshold the high colour is used unblended.
    /// </summary>
    private float _vuYellowThreshold = 0.7f;
    private float _vuRedThreshold = 0.85f;
    private int _vuArcThickness = 3;
    /// <summary>
    /// Pixels per side by which the level arc's rectangle is shrunk relative to the value arc's
    /// rectangle; the default 2 places the level arc 2 px inside the value arc's path.
    /// </summary>
    private int _vuArcOffset = 2;
    /// <summary>
    /// Total separation between the two stereo arcs; integer division later applies half of it, so
    /// odd values lose one pixel.
    /// </summary>
    private int _vuStereoGap = 2;

    // ===== PUBLIC PROPERTIES =====

    [Category("Behavior"), Description("Minimum value for the knob")]
    public int Minimum
    {
        get => _minimum;
        set { _minimum = value; Invalidate(); }
    }

    [Category("Behavior"), Description("Maximum value for the knob")]
    public int Maximum
    {
        get => _maximum;
        set { _maximum = value; Invalidate(); }
    }

    [Category("Behavior"), Description("Current knob position value")]
    public int Value
    {
        get => _value;
        set
        {
            // Clamping happens before the comparison, so an out-of-range number that clamps to the
            // current value raises nothing. Example: range 0..100, value 100, assigning 130 gives
            // 100 and returns early.
            int newVal = Math.Clamp(value, _minimum, _maximum);
            if (_value == newVal) return;

            _value = newVal;
            Invalidate();

            // Raised after Invalidate and only on a real change; drag and wheel input both arrive
            // through this setter, so handlers see every user-driven change.
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [Category("Behavior"), Description("Fires when the knob value changes")]
    public event EventHandler? ValueChanged;

    // ===== VU METER PROPERTIES =====
    [Category("VU Meter"), Description("Enable/disable VU meter arc display")]
    public bool ShowVuMeter
    {
        get => _showVuMeter;
        set
        {
            if (_showVuMeter == value) return;
            _showVuMeter = value;

            // In the designer, turning the meter on writes sample levels into the fields for the
            // current mode, so the getters return non-zero values; painting there reads
            // VuPreviewLevel or fixed levels instead.
            if (value && DesignMode)
            {
                if (_vuStereoMode)
                {
                    _vuLevelLeft = 0.65f;
                    _vuLevelRight = 0.80f;
                }
                else
                {
                    _vuLevel = 0.75f;
                }
            }

            Invalidate();
        }
    }

    private bool _showVuMeter = false;

    [Category("VU Meter"), Description("Stereo mode - displays Left and Right channels as separate arcs")]
    [DefaultValue(false)]
    public bool VuStereoMode
    {
        get => _vuStereoMode;
        set
        {
            if (_vuStereoMode == value) return;
            _vuStereoMode = value;

            // Does the same designer seeding as ShowVuMeter, but for the mode just selected and
            // only while the meter is shown.
            if (_showVuMeter && DesignMode)
            {
                if (value)
                {
                    _vuLevelLeft = 0.65f;
                    _vuLevelRight = 0.80f;
                }
                else
                {
                    _vuLevel = 0.75f;
                }
            }

            Invalidate();
        }
    }
    private bool _vuStereoMode = false;

    [Category("VU Meter"), Description("Design-time preview level for VU meter (0.0 to 1.0). Only visible in designer.")]
    [DefaultValue(0.75f)]
    public float VuPreviewLevel { get; set; } = 0.75f;

    [Category("VU Meter"), Description("Gap between Left and Right arcs in stereo mode (pixels)")]
    [DefaultValue(2)]
    public int VuStereoGap
    {
        get => _vuStereoGap;
        // Negative gaps are raised to 0.
        set { _vuStereoGap = Math.Max(0, value); Invalidate(); }
    }

    [Category("VU Meter"), Description("Current VU level (0.0 to 1.0) - Mono mode only")]
    [Browsable(false)]
    public float VuLevel
    {
        get => _vuLevel;
        set
        {
            // Values outside 0..1 are clamped, and changes under 0.001 are ignored, so frequent
            // meter updates with the same reading cause no repaint.
            float newVal = Math.Clamp(value, 0f, 1f);
            if (Math.Abs(_vuLevel - newVal) < 0.001f) return;

            _vuLevel = newVal;

            // The level is always stored, but a repaint is requested only when the mono meter is
            // on screen; a later mode switch invalidates and draws the stored value.
            if (_showVuMeter && !_vuStereoMode)
            {
                Invalidate();
            }
        }
    }

    [Category("VU Meter"), Description("Left channel VU level (0.0 to 1.0) - Stereo mode only")]
    [Browsable(false)]
    public float VuLevelLeft
    {
        get => _vuLevelLeft;
        set
        {
            float newVal = Math.Clamp(value, 0f, 1f);
            if (Math.Abs(_vuLevelLeft - newVal) < 0.001f) return;

            _vuLevelLeft = newVal;

            // The value is kept either way, but the control invalidates only while the stereo
            // meter is visible.
            if (_showVuMeter && _vuStereoMode)
            {
                Invalidate();
            }
        }
    }

    [Category("VU Meter"), Description("Right channel VU level (0.0 to 1.0) - Stereo mode only")]
    [Browsable(false)]
    public float VuLevelRight
    {
        get => _vuLevelRight;
        set
        {
            float newVal = Math.Clamp(value, 0f, 1f);
            if (Math.Abs(_vuLevelRight - newVal) < 0.001f) return;

            _vuLevelRight = newVal;

            if (_showVuMeter && _vuStereoMode)
            {
                Invalidate();
            }
        }
    }

    [Category("VU Meter"), Description("Color for low VU levels (green zone)")]
    public Color VuColorLow
    {
        get => _vuColorLow;
        set { _vuColorLow = value; Invalidate(); }
    }

    [Category("VU Meter"), Description("Color for medium VU levels (yellow zone)")]
    public Color VuColorMid
    {
        get => _vuColorMid;
        set { _vuColorMid = value; Invalidate(); }
    }

    [Category("VU Meter"), Description("Color for high VU levels (red zone)")]
    public Color VuColorHigh
    {
        get => _vuColorHigh;
        set { _vuColorHigh = value; Invalidate(); }
    }

    [Category("VU Meter"), Description("Threshold for yellow zone (0.0 to 1.0)")]
    public float VuYellowThreshold
    {
        get => _vuYellowThreshold;
        // Each threshold is clamped to 0..1 by itself, with no comparison against the other.
        set { _vuYellowThreshold = Math.Clamp(value, 0f, 1f); Invalidate(); }
    }

    [Category("VU Meter"), Description("Threshold for red zone (0.0 to 1.0)")]
    public float VuRedThreshold
    {
        get => _vuRedThreshold;
        set { _vuRedThreshold = Math.Clamp(value, 0f, 1f); Invalidate(); }
    }

    [Category("VU Meter"), Description("Thickness of VU meter arc in pixels")]
    public int VuArcThickness
    {
        get => _vuArcThickness;
        // Held at 1 px or more, so the level pens always have width.
        set { _vuArcThickness = Math.Max(1, value); Invalidate(); }
    }

    [Category("VU Meter"), Description("Spacing between value arc and VU arc in pixels. Positive = VU outside, Negative = VU inside")]
    public int VuArcOffset
    {
        get => _vuArcOffset;
        set { _vuArcOffset = value; Invalidate(); }
    }

    /// <summary>
    /// Read only at paint time; setting it does not invalidate by itself.
    /// </summary>
    [Category("VU Meter"), Description("Use gradient colors along VU arc. False = single color, True = smooth green→yellow→red gradient")]
    [DefaultValue(true)]
    public bool VuUseGradient { get; set; } = true;

    // ===== ARC PROPERTIES =====
    [Category("Appearance"), Description("Background color of the knob disc")]
    public Color KnobBackColor { get; set; } = Color.FromArgb(180, 180, 180);

    /// <summary>
    /// The appearance properties here are plain auto-properties without Invalidate, so a change
    /// appears on the next repaint from any cause.
    /// </summary>
    [Category("Appearance"), Description("Color of the value arc (knob position indicator)")]
    public Color ArcColor { get; set; } = Color.FromArgb(140, 200, 0);

    [Category("Appearance"), Description("Color of the track arc (background arc)")]
    public Color TrackColor { get; set; } = Color.FromArgb(80, 80, 80);

    [Category("Appearance"), Description("Color of the knob border")]
    public Color BorderColor { get; set; } = Color.FromArgb(60, 60, 60);

    [Category("Appearance"), Description("Color of the value text")]
    public Color TextColor { get; set; } = Color.Black;

    [Category("Appearance"), Description("Thickness of the value arc in pixels")]
    public int ArcThickness { get; set; } = 4;

    [Category("Appearance"), Description("Show numeric value below knob")]
    public bool ShowValue { get; set; } = true;

    // ===== INDICATOR PROPERTIES =====
    [Category("Appearance"), Description("Color of the indicator line")]
    public Color IndicatorColor { get; set; } = Color.Gray;

    [Category("Appearance"), Description("Thickness of the indicator line in pixels")]
    public int IndicatorThickness { get; set; } = 2;

    [Category("Appearance"), Description("Length of indicator line as ratio of knob radius (0.0 to 1.0)")]
    public float IndicatorLengthRatio { get; set; } = 0.45f;

    // ===== CONSTRUCTOR =====
    public InstrumentKnob()
    {
        // Double buffering draws into an off-screen buffer; UserPaint with AllPaintingInWmPaint
        // routes all drawing through OnPaintBackground and OnPaint; ResizeRedraw repaints on
        // resize because all geometry comes from ClientRectangle. SupportsTransparentBackColor
        // must be set before BackColor can be Transparent, or Windows Forms throws.
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.SupportsTransparentBackColor,
            true);

        BackColor = Color.Transparent;
        Size = new Size(90, 90);
        MinimumSize = new Size(60, 60);
        Cursor = Cursors.Hand;
        // Each instance creates its own font; DrawValueText measures and draws with whatever Font
        // holds at paint time.
        Font = new Font("Verdana", 9, FontStyle.Bold);
    }

    // ===== MOUSE HANDLING =====
    private bool _dragging = false;
    private int _lastY = 0;
    private float _dragRest = 0f;  // the part of a unit that earlier moves have built up

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Any mouse button starts a drag; Capture keeps move and up events arriving even when the
        // pointer leaves the control.
        _dragging = true;
        _lastY = e.Y;
        _dragRest = 0f;
        Capture = true;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
        Capture = false;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging) return;

        // Upward motion gives a positive dy, so dragging up raises the value; _lastY advances on
        // every move, so each event measures only its own step.
        int dy = _lastY - e.Y;
        _lastY = e.Y;

        int range = _maximum - _minimum;
        if (range <= 0) return;

        // A 150 px drag spans the whole range. Example: range 300 gives 2 units per pixel, so a 3
        // px upward move adds 6; the cast truncates toward zero and the fraction carries to the
        // next move, so slow drags on a small range still turn the knob.
        float sensitivity = range / 150f;
        float exact = dy * sensitivity + _dragRest;
        int change = (int)exact;
        _dragRest = exact - change;

        // Value clamps, so dragging past either end holds the knob there.
        if (change != 0)
            Value += change;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One wheel event moves one step, whatever the size of Delta. Example: range 100 gives 100
        // / 200 = 0, raised to 1; range 1000 gives 5.
        int step = Math.Max(1, (_maximum - _minimum) / 200);
        Value += (e.Delta > 0 ? step : -step);
    }

    // ===== PAINT =====
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Fills with the parent's colour instead of calling the base, which looks transparent
        // against a plain parent; with no parent, nothing is painted here.
        if (Parent != null)
        {
            using var bgBrush = new SolidBrush(Parent.BackColor);
            e.Graphics.FillRectangle(bgBrush, ClientRectangle);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        // The arc path sits 10 px inside the client area, leaving room for the pen width and the
        // level arcs.
        Rectangle arcRect = ClientRectangle;
        arcRect.Inflate(-10, -10);

        // GDI+ angles run clockwise from the positive x-axis. Starting at 135 (lower left) and
        // sweeping 270 ends at 45 (lower right), which leaves the gap at the bottom where the
        // value text goes.
        float fullSweep = 270f;
        float startAngle = 135f;

        float range = _maximum - _minimum;
        // An empty or inverted range draws nothing here, not even the track; OnPaintBackground has
        // already filled the area.
        if (range <= 0) return;

        // Example: range 0..100 and Value 50 give frac 0.5 and a 135-degree sweep ending at 270,
        // straight up.
        float frac = (Value - _minimum) / range;
        frac = Math.Clamp(frac, 0f, 1f);
        float valueSweep = fullSweep * frac;

        // Track (background arc)
        using (var trackPen = new Pen(TrackColor, ArcThickness))
        {
            trackPen.StartCap = LineCap.Round;
            trackPen.EndCap = LineCap.Round;
            e.Graphics.DrawArc(trackPen, arcRect, startAngle, fullSweep);
        }

        // Value arc with rounded caps
        using (var valuePen = new Pen(ArcColor, ArcThickness))
        {
            valuePen.StartCap = LineCap.Round;
            valuePen.EndCap = LineCap.Round;
            e.Graphics.DrawArc(valuePen, arcRect, startAngle, valueSweep);
        }

        // VU meter arc
        if (_showVuMeter)
        {
            // Level arcs are drawn after the value arc but before the knob disc, so the disc
            // covers any part of them that falls within it.
            if (_vuStereoMode)
            {
                DrawStereoVuMeters(e.Graphics, arcRect, startAngle, fullSweep);
            }
            else
            {
                DrawMonoVuMeter(e.Graphics, arcRect, startAngle, fullSweep);
            }
        }

        // Knob body
        Rectangle knobRect = arcRect;
        // The disc edge sits ArcThickness + 4 px inside the arc path, clear of the value pen's
        // half-width plus a margin.
        knobRect.Inflate(-(ArcThickness + 4), -(ArcThickness + 4));

        using (var knobBgBrush = new SolidBrush(KnobBackColor))
        {
            e.Graphics.FillEllipse(knobBgBrush, knobRect);
        }

        using (var borderPen = new Pen(BorderColor))
        {
            e.Graphics.DrawEllipse(borderPen, knobRect);
        }

        // Indicator line
        DrawIndicatorLine(e.Graphics, knobRect, startAngle, valueSweep);

        // Draw value text
        if (ShowValue)
        {
            DrawValueText(e.Graphics);
        }
    }

    private void DrawMonoVuMeter(Graphics g, Rectangle rect, float startAngle, float maxSweep)
    {
        // In the designer the mono meter shows VuPreviewLevel rather than the stored level.
        float level = DesignMode ? VuPreviewLevel : _vuLevel;

        // On the 270-degree scale, 0.005 already maps to 1.35 degrees, so for in-range levels this
        // check decides before the 0.5-degree floor below.
        if (level <= 0.005f) return; // Skip really small values

        Rectangle expandedRect = rect;
        int offset = -_vuArcOffset;
        // The offset is negated, so the default 2 shrinks the rectangle by 2 px per side and draws
        // the level arc inside the value arc's path; a negative offset moves it outward.
        expandedRect.Inflate(offset, offset);

        float sweepAngle = maxSweep * level;
        if (sweepAngle < 0.5f) return; // Skip very small sweeps

        if (VuUseGradient)
        {
            DrawGradientVuArc(g, expandedRect, startAngle, sweepAngle, maxSweep);
        }
        else
        {
            // Flat mode colours the whole arc with the colour of its end level.
            Color vuColor = GetVuColor(level);
            using (var vuPen = new Pen(vuColor, _vuArcThickness))
            {
                vuPen.StartCap = LineCap.Round;
                vuPen.EndCap = LineCap.Round;
                g.DrawArc(vuPen, expandedRect, startAngle, sweepAngle);
            }
        }
    }

    private void DrawStereoVuMeters(Graphics g, Rectangle rect, float startAngle, float maxSweep)
    {
        // The stereo designer preview uses fixed levels of 0.65 and 0.80, not VuPreviewLevel.
        float leftLevel = DesignMode ? 0.65f : _vuLevelLeft;
        float rightLevel = DesignMode ? 0.80f : _vuLevelRight;

        // Calculate offsets for the outer and inner arcs
        int gap = _vuStereoGap / 2;
        // With the defaults (offset 2, gap 2, thickness 3), gap is 1, outerInflate is -1 and
        // innerInflate is -6, so the two arc paths are 5 px apart per side: one thickness plus the
        // full gap.
        int outerOffset = -_vuArcOffset;
        int innerOffset = outerOffset;

        // Outer arc
        Rectangle outerRect = rect;
        int outerInflate = outerOffset + gap;
        outerRect.Inflate(outerInflate, outerInflate);

        // Inner arc
        Rectangle innerRect = rect;
        // innerRect is the smaller rectangle, stepped in one arc thickness plus half the gap
        // beyond the base offset.
        int innerInflate = innerOffset - _vuArcThickness - gap;
        innerRect.Inflate(innerInflate, innerInflate);

        // Draw Right channel level on the outer arc
        if (rightLevel > 0.005f)
        {
            // The right channel is drawn on outerRect, the larger outer path, with the same 0.005
            // and 0.5-degree floors as the mono meter.
            float sweepAngle = maxSweep * rightLevel;
            if (sweepAngle >= 0.5f)
            {
                if (VuUseGradient)
                {
                    DrawGradientVuArc(g, outerRect, startAngle, sweepAngle, maxSweep);
                }
                else
                {
                    Color vuColor = GetVuColor(rightLevel);
                    using (var vuPen = new Pen(vuColor, _vuArcThickness))
                    {
                        vuPen.StartCap = LineCap.Round;
                        vuPen.EndCap = LineCap.Round;
                        g.DrawArc(vuPen, outerRect, startAngle, sweepAngle);
                    }
                }
            }
        }

        // Draw Left channel level on the inner arc
        if (leftLevel > 0.005f)
        {
            // The left channel is drawn on innerRect, the inner path.
            float sweepAngle = maxSweep * leftLevel;
            if (sweepAngle >= 0.5f)
            {
                if (VuUseGradient)
                {
                    DrawGradientVuArc(g, innerRect, startAngle, sweepAngle, maxSweep);
                }
                else
                {
                    Color vuColor = GetVuColor(leftLevel);
                    using (var vuPen = new Pen(vuColor, _vuArcThickness))
                    {
                        vuPen.StartCap = LineCap.Round;
                        vuPen.EndCap = LineCap.Round;
                        g.DrawArc(vuPen, innerRect, startAngle, sweepAngle);
                    }
                }
            }
        }
    }

    private void DrawGradientVuArc(Graphics g, Rectangle rect, float startAngle, float sweepAngle, float maxSweep)
    {
        if (sweepAngle < 0.1f) return; // Skip very small sweeps

        // Draw arc in segments, each with appropriate color
        int segments = Math.Min(200, Math.Max(5, (int)(sweepAngle / 2f))); // Minimum 5 segments, max 200
        // There is about one segment per 2 degrees, kept between 5 and 200. Example: level 0.75
        // gives 202.5 degrees and 101 segments of about 2.005 degrees each.
        if (segments <= 0) return;

        float segmentSweep = sweepAngle / segments;

        // Safety check: skip degenerate segment sizes
        if (segmentSweep < 0.01f || segmentSweep > 90f) return;

        // Each segment's colour comes from where it starts on the full scale, not from its place
        // along the drawn part, so colours stay at fixed angles. With the defaults, yellow
        // blending begins 0.7 × 270 = 189 degrees along.
        for (int i = 0; i < segments; i++)
        {
            float segmentStart = startAngle + (i * segmentSweep);
            float segmentLevel = i * segmentSweep / maxSweep;

            Color segmentColor = GetVuColor(segmentLevel);
            // Round caps make neighbouring segments overlap by half the pen width; each segment's
            // pen is disposed right after use.
            using (var vuPen = new Pen(segmentColor, _vuArcThickness))
            {
                vuPen.StartCap = LineCap.Round;
                vuPen.EndCap = LineCap.Round;
                try
                {
                    // GDI+ reports some drawing failures as OutOfMemoryException; the loop stops
                    // at that point, and segments already drawn remain.
                    g.DrawArc(vuPen, rect, segmentStart, segmentSweep);
                }
                catch (System.OutOfMemoryException)
                {
                    // Stop drawing the remaining segments if Graphics throws OutOfMemory
                    break;
                }
            }
        }
    }

    private Color GetVuColor(float level)
    {
        if (level >= _vuRedThreshold)
        {
            return _vuColorHigh;
        }
        else if (level >= _vuYellowThreshold)
        {
            // Example with the defaults: level 0.775 gives t = 0.075 / 0.15 = 0.5, blending
            // (220,200,0) and (220,60,60) into (220,130,30).
            float t = (level - _vuYellowThreshold) / (_vuRedThreshold - _vuYellowThreshold);
            return BlendColors(_vuColorMid, _vuColorHigh, t);
        }
        else
        {
            // Green → yellow
            float t = level / _vuYellowThreshold;
            // Example with the defaults: level 0.35 gives t = 0.5 and (110,200,0), halfway from
            // the low colour to the mid colour.
            return BlendColors(_vuColorLow, _vuColorMid, t);
        }
    }

    private Color BlendColors(Color c1, Color c2, float t)
    {
        // Clamping t keeps each channel between the two inputs; the cast truncates, and the result
        // is opaque because no alpha is passed.
        t = Math.Clamp(t, 0f, 1f);
        int r = (int)(c1.R + (c2.R - c1.R) * t);
        int g = (int)(c1.G + (c2.G - c1.G) * t);
        int b = (int)(c1.B + (c2.B - c1.B) * t);
        return Color.FromArgb(r, g, b);
    }

    private void DrawIndicatorLine(Graphics g, Rectangle knobRect, float startAngle, float valueAngle)
    {
        // Uses the same clockwise-from-x-axis angles as the arcs, so the pointer lines up with the
        // end of the value arc.
        float currentAngle = startAngle + valueAngle;
        float radians = (float)(Math.PI / 180.0 * currentAngle);

        float centerX = knobRect.X + knobRect.Width / 2.0f;
        float centerY = knobRect.Y + knobRect.Height / 2.0f;
        // The radius comes from the width alone, so the pointer's length matches the disc only
        // when the control is square.
        float radius = knobRect.Width / 2.0f;

        // Line runs from near the center outward
        float lineLength = radius * IndicatorLengthRatio;

        // Start point: close to center (small circle)
        float circleRadius = radius * 0.15f; // Small circle radius
        // The line starts 15% of the radius from the centre and ends at IndicatorLengthRatio of
        // it; the defaults give 0.15 to 0.45 of the radius.
        float startX = centerX + (float)(Math.Cos(radians) * circleRadius);
        float startY = centerY + (float)(Math.Sin(radians) * circleRadius);

        // End point: toward edge
        float endX = centerX + (float)(Math.Cos(radians) * lineLength);
        float endY = centerY + (float)(Math.Sin(radians) * lineLength);

        using (var indicatorPen = new Pen(IndicatorColor, IndicatorThickness))
        {
            indicatorPen.StartCap = LineCap.Round;
            indicatorPen.EndCap = LineCap.Round;
            g.DrawLine(indicatorPen, startX, startY, endX, endY);
        }
    }

    private void DrawValueText(Graphics g)
    {
        // Shows _value centred horizontally, 2 px above the bottom edge, in the gap the arcs
        // leave.
        string text = _value.ToString();
        SizeF textSize = g.MeasureString(text, this.Font);

        using (var textBrush = new SolidBrush(TextColor))
        {
            g.DrawString(text, this.Font, textBrush,
                (this.Width / 2 - textSize.Width / 2),
                (this.Height - textSize.Height - 2));
        }
    }

    // Reset VU level to 0
    public void ResetVuLevel()
    {
        // Goes through the setter, so it does nothing if the level is already within 0.001 of zero
        // and repaints only when the mono meter is visible.
        VuLevel = 0f;
    }

    public void ResetVuLevelsStereo()
    {
        // Each setter runs its own check, so this can request up to two invalidations, which
        // Windows Forms merges into one paint.
        VuLevelLeft = 0f;
        VuLevelRight = 0f;
    }

    public void SetVuLevelsStereo(float left, float right)
    {
        // Writes both fields directly, skipping the setters' 0.001 change check, so every call
        // invalidates once while the stereo meter is visible.
        _vuLevelLeft = Math.Clamp(left, 0f, 1f);
        _vuLevelRight = Math.Clamp(right, 0f, 1f);
        
        if (_showVuMeter && _vuStereoMode)
        {
            Invalidate();
        }
    }
}
