/*
 * Keeps the camera's depth-texture bit in step with RenderDepth whenever the component is enabled
 * or edited in the Inspector, even in edit mode.
 */
using UnityEngine;

[ExecuteInEditMode, RequireComponent(typeof(Camera))]
public class TCP2_CameraDepth : MonoBehaviour
{
	public bool RenderDepth = true;

	void OnEnable()
	{
		SetCameraDepth();
	}

	void OnValidate()
	{
		SetCameraDepth();
	}

	private void SetCameraDepth()
	{
		Camera cam = GetComponent<Camera>();

		// Only the Depth flag is set or cleared, so other depth-texture modes already on the
		// camera are left as they are.
		if (RenderDepth)
		{
			//Request the Unity camera to create a depth texture
			cam.depthTextureMode |= DepthTextureMode.Depth;
		}
		else
		{
			//Request the Unity camera not to create a depth texture
			cam.depthTextureMode &= ~DepthTextureMode.Depth;
		}
	}
}
