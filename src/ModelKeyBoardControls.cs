using UnityEngine;

/// <summary>
/// Moves and turns the attached model from the keyboard: the arrow keys move it over the floor
/// relative to the camera's view, Q and E turn it about the vertical axis.
/// </summary>
public class ModelKeyBoardControls : MonoBehaviour
{
    public float MoveSpeed = 1.0f;      // metres per second
    public float TurnSpeed = 45.0f;     // degrees per second

    private BrunoModelHolder _modelHolder;

    public void Attach(BrunoModelHolder modelHolder)
    {
        _modelHolder = modelHolder;
    }

    void Update()
    {
        if (_modelHolder == null || !_modelHolder.IsValid() || Camera.main == null)
            return;

        Vector3 forward = Camera.main.transform.forward;
        forward.y = 0;
        forward = forward.sqrMagnitude > 0 ? forward.normalized : Vector3.forward;
        Vector3 right = new Vector3(forward.z, 0, -forward.x);

        Vector3 move = Vector3.zero;
        if (Input.GetKey(KeyCode.UpArrow)) move += forward;
        if (Input.GetKey(KeyCode.DownArrow)) move -= forward;
        if (Input.GetKey(KeyCode.RightArrow)) move += right;
        if (Input.GetKey(KeyCode.LeftArrow)) move -= right;
        if (move != Vector3.zero)
            _modelHolder.SetModelPosition(_modelHolder.GetModelPosition() + move * MoveSpeed * Time.deltaTime, true);

        float turn = 0;
        if (Input.GetKey(KeyCode.Q)) turn -= 1;
        if (Input.GetKey(KeyCode.E)) turn += 1;
        if (turn != 0)
            _modelHolder.SetModelRotation(Quaternion.AngleAxis(turn * TurnSpeed * Time.deltaTime, Vector3.up) * _modelHolder.GetModelRotation(), true);
    }
}
