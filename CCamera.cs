/*
 * Creates one shared CCamera on the first getInstance call, giving it a new GameObject named
 * UICamera that carries a UICamera component.
 */
using UnityEngine;

public class CCamera
{
    private static CCamera mInstance = null;
    // UI相机的对象, 带 UICamera 组件
    public GameObject uiCamera;

    public static CCamera getInstance()
    {
        if (mInstance == null)
        {
            mInstance = new CCamera();
            mInstance.uiCamera = new GameObject("UICamera");
            mInstance.uiCamera.AddComponent<UICamera>();
        }
        return mInstance;
    }
}
