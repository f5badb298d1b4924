/*
 * Holds a keyboard key's lowercase and uppercase strings and picks one by the Uppercase flag for
 * the label, the display character and the pressed string. The label is refreshed only in Start or
 * by calling UpdateKeyState, so a later Uppercase change needs that call.
 */
using UnityEngine;
using Brimeto.Core;
using UnityEngine.UI;

public class VirtualKeyboardKey : MonoBehaviour
{
    public Text m_oText;

    public string m_sKeyLowercase = string.Empty;

    public string m_sKeyUppercase = string.Empty;

    public VirtualKeyType m_nKeyType = VirtualKeyType.Key;

    public bool Uppercase { get; set; }

    public char GetDisplayCharacter()
    {
        if(m_nKeyType != VirtualKeyType.Key)
        {
            return ' ';
        }

        // Only the first character is used, so an empty key string throws here.
        char oResult = m_sKeyLowercase[0];
        if(Uppercase)
        {
            oResult = m_sKeyUppercase[0];
        }
        return oResult;
    }


    void Start()
    {
        UpdateKeyState();
    }

    public virtual void UpdateKeyState()
    {
        try
        {
            if(Uppercase)
            {
                m_oText.text = m_sKeyUppercase;
            }
            else
            {
                m_oText.text = m_sKeyLowercase;
            }
        }
        catch(System.Exception oException)
        {
            // The exception is logged and then rethrown, so the caller still sees the failure.
            Result.LogException(oException);
            throw;
        }
    }

    public virtual string GetKeyPressed()
    {
        if(Uppercase)
        {
            return m_sKeyUppercase;
        }
        else
        {
            return m_sKeyLowercase;
        }
    }
}
