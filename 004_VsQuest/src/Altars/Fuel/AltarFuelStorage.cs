using System;
using Vintagestory.API.Datastructures;

namespace VsQuest.Altars.Fuel;

/// <summary>
/// Manages fuel storage for altar ritual effects.
/// Tracks fuel in days, enforces max capacity, and handles consumption.
/// </summary>
public sealed class AltarFuelStorage
{
    public const string AttrDays = "brinevan:altar:fuel:days";
    public const string AttrIsActive = "brinevan:altar:fuel:active";

    private readonly double _maxDays;
    private readonly double _daysPerItem;
    private readonly string _itemMatchPattern;
    private double _daysRemaining;
    private bool _isActive;

    /// <summary>
    /// With the defaults, one item gives 7 days and 100 items fill the 700-day cap.
    /// </summary>
    public AltarFuelStorage(double maxDays = 700, double daysPerItem = 7, string itemMatchPattern = "temporalgear")
    {
        _maxDays = maxDays;
        _daysPerItem = daysPerItem;
        _itemMatchPattern = itemMatchPattern;
        _daysRemaining = 0;
        _isActive = false;
    }

    public double DaysRemaining => _daysRemaining;
    public double MaxDays => _maxDays;
    public double DaysPerItem => _daysPerItem;
    /// <summary>
    /// A small epsilon treats floating-point residue from Consume as empty.
    /// </summary>
    public bool HasFuel => _daysRemaining > 0.000001;
    public bool IsActive => _isActive;
    public string ItemMatchPattern => _itemMatchPattern;

    /// <summary>
    /// Activation without fuel is silently ignored; deactivation always succeeds.
    /// </summary>
    public void Activate() { if (HasFuel) _isActive = true; }
    public void Deactivate() { _isActive = false; }

    /// <summary>Set altar active state based on toggle intent. Activation requires fuel.</summary>
    public void SetToggle(bool shouldActivate)
    {
        if (shouldActivate) { if (HasFuel) _isActive = true; }
        else _isActive = false;
    }

    /// <summary>Add days of fuel, capped at max. Returns days actually added.</summary>
    public double Add(double itemCount)
    {
        var totalDaysAdded = 0.0;

        // Items are counted whole, and the loop stops once the cap is reached. Example: 690 days
        // plus 3 items adds 7, then 3, and leaves the third unused, returning 10.
        for (int i = 0; i < itemCount && _daysRemaining < _maxDays; i++)
        {
            var daysToAdd = Math.Min(_daysPerItem, _maxDays - _daysRemaining);
            _daysRemaining += daysToAdd;
            totalDaysAdded += daysToAdd;
        }

        return totalDaysAdded;
    }

    public event Action? OnDepleted;

    /// <summary>
    /// Consume fuel based on elapsed game time.
    /// Returns true if fuel was depleted (caller should turn off altar).
    /// </summary>
    public bool Consume(double gameHours, double hoursPerDay)
    {
        // An inactive or empty altar does not burn fuel, so this returns true only on the call
        // where the fuel runs out.
        if (!_isActive || !HasFuel) return false;

        // For example, 12 game hours at 24 hours per day uses 0.5 days.
        var daysConsumed = gameHours / hoursPerDay;
        _daysRemaining = Math.Max(0, _daysRemaining - daysConsumed);

        // The altar is switched off before OnDepleted runs, so handlers already see it as
        // inactive.
        if (!HasFuel)
        {
            _isActive = false;
            OnDepleted?.Invoke();
            return true;
        }

        return false;
    }

    public void ToTreeAttributes(ITreeAttribute tree)
    {
        tree.SetDouble(AttrDays, _daysRemaining);
        tree.SetBool(AttrIsActive, _isActive);
    }

    public void FromTreeAttributes(ITreeAttribute tree)
    {
        _daysRemaining = tree.GetDouble(AttrDays, 0);
        _isActive = tree.GetBool(AttrIsActive, false);
    }

    public void RestoreState(double daysRemaining, bool isActive)
    {
        _daysRemaining = daysRemaining;
        _isActive = isActive;
    }
}
