/*
 * Flies this object like a free camera: WASD moves along its own forward and right axes, Q/E moves
 * along world up, and holding Space or Alt turns mouse motion into yaw and pitch. Speed eases up
 * while movement keys are held and decays otherwise.
 */
using UnityEngine;

public class CameraMove : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        
    }

    /// <summary>
    /// Mouse position from the last frame, so rotation uses only the per-frame delta.
    /// </summary>
    private Vector3 m_PrevMouse;
    public float m_CameraSpeed = 0.75f;
    public float m_CameraRotSpeed = 0.1f;
    public float cameraSpeedRatio = 0.1f;
    public float m_CameraSpeed_now;
    public bool isNowMove = false;
    void setCameraSpeed()
    {
        isNowMove = true;
        // Closes cameraSpeedRatio of the gap each call: from 0 toward 0.75 at 0.1, speed goes
        // 0.075, then 0.1425. Two held keys make two calls per frame.
        m_CameraSpeed_now += (m_CameraSpeed - m_CameraSpeed_now) * cameraSpeedRatio;
    }
    // Update is called once per frame
    void Update()
    {
        // Cleared each frame so the decay below runs only when no movement key was held.
        isNowMove = false;
        if (Input.GetKey(KeyCode.W))
        {
            setCameraSpeed();
            transform.position += transform.forward * m_CameraSpeed_now;
        }
        if (Input.GetKey(KeyCode.S))
        {
            setCameraSpeed();
            transform.position -= transform.forward * m_CameraSpeed_now;
        }
        if (Input.GetKey(KeyCode.A))
        {
            setCameraSpeed();
            transform.position -= transform.right * m_CameraSpeed_now;
        }
        if (Input.GetKey(KeyCode.D))
        {
            setCameraSpeed();
            transform.position += transform.right * m_CameraSpeed_now;
        }
        if (Input.GetKey(KeyCode.Q))
        {
            setCameraSpeed();
            transform.position -= new Vector3(0, m_CameraSpeed_now, 0);
        }
        if (Input.GetKey(KeyCode.E))
        {
            setCameraSpeed();
            transform.position += new Vector3(0, m_CameraSpeed_now, 0);
        }
        if (Input.GetKey(KeyCode.Space) || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
        {
            var mouseMove = Input.mousePosition - m_PrevMouse;

            var rot = transform.localEulerAngles;
            rot.y += mouseMove.x * m_CameraRotSpeed;
            rot.x -= mouseMove.y * m_CameraRotSpeed;
            transform.localEulerAngles = rot;
        }
        // Updated even when not rotating, so pressing the rotate key causes no jump.
        m_PrevMouse = Input.mousePosition;

        // Shrinks speed by 10% per frame, for example 0.75 to 0.675.
        if(!isNowMove)
            m_CameraSpeed_now *= 0.9f;
    }
}
