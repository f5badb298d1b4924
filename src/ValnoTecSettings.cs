using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// The settings are public fields. Assigning them directly does not raise PropertyChanged.
/// </summary>
public class ValnoTecSettings{

    public bool m_bLODEnabled;
    public bool m_bTransparencyEnabled = true;

    public delegate void PropertyChangedDelegate(object sender, PropertyChangedEventArgs e);
    public event PropertyChangedDelegate PropertyChanged;
}
