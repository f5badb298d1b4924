/*
 * Lists scene names and records which scene should be active.
 */
using System.Collections.Generic;

public class ValnoTecScenes
{
    public ValnoTecScenes()
    {
        m_oSceneNames = new List<string>();
    }

    public List<string> m_oSceneNames { get; set; }

    public string m_sActiveScene { get; set; }
}
