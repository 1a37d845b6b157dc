using UnityEngine;

public class MaterialMover : MonoBehaviour
{
    public float scrollSpeed = 0.5f;   // Kayma hızı

    public Renderer rend;             // Renderer bileşeni

    void Start()
    {

        rend = GetComponent<Renderer>();    // Renderer bileşenini al
    }

    void Update()
    {
        // Offset comes from total elapsed time rather than accumulating each frame, e.g. 0.5 after
        // 1 s at speed 0.5.
        float offset = Time.time * scrollSpeed;     // Zaman bazlı offset hesapla
        rend.material.SetTextureOffset("_MainTex", new Vector2(0, offset)); // Doku offsetini ayarla
    }
}
