/*
 * Selects the InputField on the same object each time the object is enabled, looking it up only
 * once.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(InputField))]
public class ActivateInputFieldOnEnable : MonoBehaviour 
{
    private InputField inputField;

    void OnEnable()
    {
        if (inputField == null)
        {
            inputField = GetComponent<InputField>();
        }

        inputField.Select();
    }
}
