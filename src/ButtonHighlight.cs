/*
 * Shows a button's "Glow" image and "Text" label on hover and hides them otherwise, switching
 * their white colour's alpha between 1 and 0. Start finds both direct children by name and makes
 * them transparent. After that, onHoverEnter and onHoverLeave toggle them unless isDisabled is
 * set.
 */
using UnityEngine;
using UnityEngine.UI;

public class ButtonHighlight : MonoBehaviour
{
    bool hasText;
    bool hasGlow;
    bool isDisabled;
    Text text;
    Image glow;

    void Start()
    {
        hasText = false;
        hasGlow = false;

        if (transform.childCount > 0)
        {
            Transform textTransform = transform.Find("Text");
            if (textTransform)
            {
                // hasText becomes true even if the child has no Text component, which is why the
                // hover methods also check text for null.
                text = textTransform.GetComponent<Text>();
                hasText = true;
            }

            Transform glowTransform = transform.Find("Glow");
            if (glowTransform)
            {
                glow = glowTransform.GetComponent<Image>();
                if (glow)
                {
                    hasGlow = true;
                }
            }
        }

        if (hasGlow)
        {
            glow.color = new Color(1f, 1f, 1f, 0f);
        }
        if (hasText)
        {
            text.color = new Color(1f, 1f, 1f, 0f);
        }
    }

    void Update()
    {
    }

    public void onHoverEnter()
    {
        if (isDisabled)
            return;

        if (hasGlow)
            glow.color = new Color(1f, 1f, 1f, 1f);
        if (hasText && text != null)
            text.color = new Color(1f, 1f, 1f, 1f);
    }

    public void onHoverLeave()
    {
        if (isDisabled)
            return;

        if (hasGlow)
            glow.color = new Color(1f, 1f, 1f, 0f);
        if (hasText && text != null)
            text.color = new Color(1f, 1f, 1f, 0f);
    }
}
