/*
 * Plays a chest animation in an endless loop, firing the open trigger and then the close trigger,
 * two seconds apart.
 */
using System.Collections;
using UnityEngine;

public class ChestDemo : MonoBehaviour
{

    public Animator chestAnim;

    void Awake()
    {
        chestAnim = GetComponent<Animator>();
        StartCoroutine(OpenCloseChest());
    }

    IEnumerator OpenCloseChest()
    {
        chestAnim.SetTrigger("open");
        yield return new WaitForSeconds(2f);
        chestAnim.SetTrigger("close");
        yield return new WaitForSeconds(2f);
        // Starts a fresh coroutine to repeat the cycle.
        StartCoroutine(OpenCloseChest());
    }

   
}
