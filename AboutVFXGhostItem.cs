/*
 * Holds one ghost snapshot: a mesh, its world matrix and material, plus its age, fade progress and
 * an alpha that starts at 1.
 */
using UnityEngine;

public class AboutVFXGhostItem
{
    public Mesh Mesh;
    public Matrix4x4 Matrix;
    public Material Mat;
    public float Age;
    public float FadeLerp;
    public float Alpha = 1;

    public AboutVFXGhostItem(Mesh _Mesh, Matrix4x4 _Matrix, Material _Mat)
    {
        Mesh = _Mesh;
        Matrix = _Matrix;
        Mat = _Mat;
    }
}
