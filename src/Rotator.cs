/*
 * Spins the object about its local y axis at speed degrees per second.
 */
using UnityEngine;

public class Rotator : MonoBehaviour
{

    public float speed;

    void Start()
    {

    }

    void Update()
    {
        transform.Rotate(Vector3.up * speed * Time.deltaTime);
    }
}
