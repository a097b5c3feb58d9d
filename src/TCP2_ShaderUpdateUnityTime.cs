/*
 * Copies Time.time into the shader global unityTime once per frame, after all Update calls, so
 * shaders that read it see this frame's time.
 */
using UnityEngine;

/**
 *	Updates the shader global "unityTime" with the current time.
 *	This script is optional and is available in case the _Time.y precision is not sufficient (eg. there's animation jittering).
 *	To be placed anywhere in your scene.
 */

public class TCP2_ShaderUpdateUnityTime : MonoBehaviour
{
	void LateUpdate ()
	{
		Shader.SetGlobalFloat("unityTime", Time.time);
	}
}
