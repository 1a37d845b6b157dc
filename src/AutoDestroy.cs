/*
 * Destroys its own game object delaySeconds after Start runs.
 */
using UnityEngine;

public class AutoDestroy : MonoBehaviour
{
    public float delaySeconds = 2f;

    void Start()
    {
        Destroy(gameObject, delaySeconds);
    }
}
