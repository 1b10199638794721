// Stands in for Windows: the power schemes, their settings and the power-mode slider, kept in
// memory. A duplicated scheme exists until it is deleted; the schemes a test starts from are put
// in with AddScheme.
using BrileTia.Core.Abstractions;

namespace BrileTia.Stubs;

public sealed class StubPowerManager : IPowerManager
{
    private readonly Dictionary<Guid, string> _schemes = new();
    private readonly Dictionary<(Guid Scheme, Guid Sub, Guid Setting), (uint? Ac, uint? Dc)> _values = new();

    public Guid? Active { get; set; }
    public PowerModeState? Mode { get; set; }

    public void AddScheme(Guid id, string name, bool active = false)
    {
        _schemes[id] = name;
        if (active) Active = id;
    }

    public (uint? Ac, uint? Dc) ValueOf(Guid scheme, Guid sub, Guid setting) => _values.GetValueOrDefault((scheme, sub, setting));

    public Guid? GetActiveScheme() => Active;

    public bool SetActiveScheme(Guid scheme)
    {
        if (!_schemes.ContainsKey(scheme)) return false;
        Active = scheme;
        return true;
    }

    public IReadOnlyList<PowerSchemeInfo> GetSchemes() => _schemes.Select(s => new PowerSchemeInfo(s.Key, s.Value)).ToList();

    public Guid? DuplicateScheme(Guid source, string friendlyName, Guid? destination = null)
    {
        var id = destination ?? Guid.NewGuid();
        if (!_schemes.ContainsKey(source) || _schemes.ContainsKey(id)) return null;
        _schemes[id] = friendlyName;
        foreach (var ((scheme, sub, setting), value) in _values.Where(v => v.Key.Scheme == source).ToList())
            _values[(id, sub, setting)] = value;
        return id;
    }

    /// <summary>The active scheme cannot be deleted.</summary>
    public bool DeleteScheme(Guid scheme)
    {
        if (Active == scheme || !_schemes.Remove(scheme)) return false;
        foreach (var key in _values.Keys.Where(k => k.Scheme == scheme).ToList()) _values.Remove(key);
        return true;
    }

    public bool WriteValue(Guid scheme, Guid subGroup, Guid setting, uint? acValue, uint? dcValue = null)
    {
        if (!_schemes.ContainsKey(scheme)) return false;
        var old = ValueOf(scheme, subGroup, setting);
        _values[(scheme, subGroup, setting)] = (acValue ?? old.Ac, dcValue ?? old.Dc);
        return true;
    }

    public PowerModeState GetPowerMode() => Mode!;

    public bool SetPowerMode(PowerModeState mode)
    {
        if (Mode is null) return false;
        Mode = mode with { Dc = mode.Dc ?? Mode.Dc };
        return true;
    }
}
