/*
 * A MonoBehaviour that only holds an hour value; no behaviour.
 */
using UnityEngine;

public class FogController : MonoBehaviour
{
    // 一天中的时刻(0-24)
    public float time_24;
}
