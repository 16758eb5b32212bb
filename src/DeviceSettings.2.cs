/*
 * Keeps one shifter device's options as properties that announce their changes. Each setter stores
 * the new value and raises PropertyChanged with its own property name, but only when the value
 * actually differs. The biting point and the effect strengths are stored as integers on a scale
 * where 1000 means 1.0. Each of them has a read-only Fraction companion that divides by 1000 and
 * clamps the result to -1..1 on every read. The fractions keep no state and raise no event of
 * their own, so they always reflect the current backing field.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace User.ActiveShifter;

public class DeviceSettings : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling setter's property name, so every setter calls this
    /// with no argument. When nothing is subscribed the handler is null and the invoke is skipped.
    /// </summary>
    private void InvokePropertyChange([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
    private bool _isEnabled = false;
    public bool IsEnabled { 
        get{ return _isEnabled; } 
        set { 
            // Comparing before storing means that assigning the same value twice raises only one
            // notification; every setter below follows this pattern.
            if (_isEnabled != value)
            {
                _isEnabled = value;
                InvokePropertyChange();
            }
        }
    }
    private bool _isInverted = false;
    public bool IsInverted
    {
        get { return _isInverted; }
        set
        {
            if (_isInverted != value)
            {
                _isInverted = value;
                InvokePropertyChange();
            }
        }
    }
    /// <summary>
    /// A default of 1000, here and in each strength below, reads back as a fraction of exactly 1.0.
    /// </summary>
    private int _clutchBitingPoint = 1000;
    public int ClutchBitingPoint
    {
        get { return _clutchBitingPoint; }
        set
        {
            if (_clutchBitingPoint != value)
            {
                _clutchBitingPoint = value;
                InvokePropertyChange();
            }
        }
    }
    /// <summary>
    /// Computed on each read from the backing field, so it is never stale; for example, a biting
    /// point of 500 gives 0.5.
    /// </summary>
    public double ClutchBitingPointFraction => ConvertToFraction(_clutchBitingPoint);
    
    private int _grindingStrength = 1000;
    public int GrindingStrength
    {
        get { return _grindingStrength; }
        set
        {
            if (_grindingStrength != value)
            {
                _grindingStrength = value;
                InvokePropertyChange();
            }
        }
    }
    public double GrindingStrengthFraction => ConvertToFraction(_grindingStrength);

    private int _retentionStrength = 1000;
    public int RetentionStrength
    {
        get { return _retentionStrength; }
        set
        {
            if (_retentionStrength != value)
            {
                _retentionStrength = value;
                InvokePropertyChange();
            }
        }
    }
    public double RetentionStrengthFraction => ConvertToFraction(_retentionStrength);

    private int _unengagedRevolutionsStrength = 1000;
    public int UnengagedRevolutionsStrength
    {
        get { return _unengagedRevolutionsStrength; }
        set
        {
            if (_unengagedRevolutionsStrength != value)
            {
                _unengagedRevolutionsStrength = value;
                InvokePropertyChange();
            }
        }
    }
    public double UnengagedRevolutionsStrengthFraction => ConvertToFraction(_unengagedRevolutionsStrength);

    private int _engagedRevolutionsStrength = 1000;
    public int EngagedRevolutionsStrength
    {
        get { return _engagedRevolutionsStrength; }
        set
        {
            if (_engagedRevolutionsStrength != value)
            {
                _engagedRevolutionsStrength = value;
                InvokePropertyChange();
            }
        }
    }
    public double EngagedRevolutionsStrengthFraction => ConvertToFraction(_engagedRevolutionsStrength);

    private int _springStrength = 1000;
    public int SpringStrength
    {
        get { return _springStrength; }
        set
        {
            if (_springStrength != value)
            {
                _springStrength = value;
                InvokePropertyChange();
            }
        }
    }
    public double SpringStrengthFraction => ConvertToFraction(_springStrength);

    // Plot visibility toggles
    private bool _showSpeedPlot = true;
    /// <summary>
    /// All four plot toggles start true, so every plot is shown until one is switched off.
    /// </summary>
    public bool ShowSpeedPlot
    {
        get { return _showSpeedPlot; }
        set
        {
            if (_showSpeedPlot != value)
            {
                _showSpeedPlot = value;
                InvokePropertyChange();
            }
        }
    }
    
    private bool _showRpmPlot = true;
    public bool ShowRpmPlot
    {
        get { return _showRpmPlot; }
        set
        {
            if (_showRpmPlot != value)
            {
                _showRpmPlot = value;
                InvokePropertyChange();
            }
        }
    }
    
    private bool _showClutchPlot = true;
    public bool ShowClutchPlot
    {
        get { return _showClutchPlot; }
        set
        {
            if (_showClutchPlot != value)
            {
                _showClutchPlot = value;
                InvokePropertyChange();
            }
        }
    }
    
    private bool _showGearPlot = true;
    public bool ShowGearPlot
    {
        get { return _showGearPlot; }
        set
        {
            if (_showGearPlot != value)
            {
                _showGearPlot = value;
                InvokePropertyChange();
            }
        }
    }

    /// <summary>
    /// Divides by resolution (1000 unless a value is given) and clamps the result into -1..1. For
    /// example, 250 gives 0.25, 1500 gives 1, and -2500 gives -1. Callers pass ints, which widen to
    /// double, so the division keeps its fractional part instead of truncating.
    /// </summary>
    private static double ConvertToFraction(double value, uint resolution = 1000)
    {
        value /= resolution;
        if (value < -1)
        {
            return -1;
        }
        if (value > 1)
        {
            return 1;
        }
        return value;
    }
}
