using UnityEngine;
using UnityEngine.UI;

public class HS_HittedObject : MonoBehaviour
{

    public float startHealth = 100f;    // Başlangıçtaki sağlık değeri //
    private float health;   // Meh'in mevcut sağlık değeri //
    public Image healthBar;    // Can barı //

    void Start()
    {
        health = startHealth;   // Başlangıçtaki sağlık değerini atıyoruz //
    }
    void Update()
    {
        
    }
    public void TakeDamage(float amount)
    {

        health -= amount;   // Hasar aldığımız zaman sağlık değerimizden düşüyoruz //
        // Fill is the remaining fraction, e.g. 25 health of 100 gives 0.25.
        healthBar.fillAmount = health / startHealth;    // Can barını güncelliyoruz //

        // Reaching exactly zero also destroys the object.
        if (health <= 0f)
        {
            Destroy(gameObject);    // Meh objesini yok ediyoruz //
        }
    }
}
