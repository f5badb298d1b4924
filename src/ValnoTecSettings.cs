using System.ComponentModel;
using System.Runtime.CompilerServices;

/// <summary>
/// The settings are public fields. Assigning them directly does not raise PropertyChanged; setting
/// TransparencyEnabled does.
/// </summary>
public class ValnoTecSettings{

    public bool m_bLODEnabled;
    public bool m_bTransparencyEnabled = true;

    public delegate void PropertyChangedDelegate(object sender, PropertyChangedEventArgs e);
    public event PropertyChangedDelegate PropertyChanged;

    public bool TransparencyEnabled
    {
        get { return m_bTransparencyEnabled; }
        set
        {
            m_bTransparencyEnabled = value;
            OnPropertyChanged();
        }
    }

    void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}
