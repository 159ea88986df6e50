using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CameraMoveTests
{
    [Fact]
    public void J1_KeysMoveAndMouseTurnsTheCamera()
    {
        var camera = new GameObject();
        camera.AddComponent<Camera>();
        var move = camera.AddComponent<CameraMove>();
        camera.SendMessage("Start");

        Input.SetFrame(new[] { KeyCode.W }, new Vector3(0, 0, 0), 0);
        camera.SendMessage("Update");
        Assert.Equal(0.075f, move.m_CameraSpeed_now, 5);
        camera.SendMessage("Update");
        Assert.Equal(0.1425f, move.m_CameraSpeed_now, 5);
        Assert.Equal(0.2175f, camera.transform.position.z, 5);

        Input.SetFrame(new KeyCode[0], new Vector3(0, 0, 0), 0);
        camera.SendMessage("Update");
        Assert.Equal(0.12825f, move.m_CameraSpeed_now, 5);
        Assert.Equal(0.2175f, camera.transform.position.z, 5);

        Input.SetFrame(new[] { KeyCode.Space }, new Vector3(10, 20, 0), 0);
        camera.SendMessage("Update");
        Assert.Equal(-2f, camera.transform.localEulerAngles.x, 5);
        Assert.Equal(1f, camera.transform.localEulerAngles.y, 5);
    }
}
