using System.Collections;
using TMPro;
using UnityEngine;

// Displays timed announcement banners on screen. Exposed as a singleton set in Awake.
public class AnnouncementUI : MonoBehaviour
{
    public static AnnouncementUI Instance { get; private set; }

    [Header("Wiring")]
    public GameObject panel;
    public TMP_Text messageText;
    public AudioSource sfxSource;

    /// <summary>
    /// At most one pending auto-hide; Show stops it before starting another.
    /// </summary>
    private Coroutine hideCoroutine;

    // True while a banner is actually on screen.
    public bool IsShowing => panel != null && panel.activeSelf;

    // Extra downward offset applied in MoveToSpectatorSlot while the banner coexists with a clock.
    private const float BelowClockOffset = 52f;

    // Captured exactly once from the panel's initial position. Every adaptive placement is
    // relative to this baseline rather than a previous adaptive placement.
    private Vector2 defaultAnchoredPosition;
    /// <summary>
    /// Once set, later calls leave the baseline untouched even if the panel has moved.
    /// </summary>
    private bool capturedDefaultPosition;

    // Frame of the last adaptive placement request; -1 when the default slot is in use.
    private int lastSlotLeaseFrame = -1;

    // True when the current banner was shown alongside a visible clock.
    public bool CoexistsWithClock { get; private set; }

    private void Awake()
    {
        // If several instances exist, the last one to wake becomes Instance.
        Instance = this;
        // Starts hidden, so IsShowing is false until Show.
        if (panel != null)
            panel.SetActive(false);
        CaptureDefaultPositionIfNeeded();
    }

    private void CaptureDefaultPositionIfNeeded()
    {
        if (capturedDefaultPosition || panel == null)
            return;

        // Without a RectTransform no baseline is taken and the placement methods do nothing.
        var panelRect = panel.transform as RectTransform;
        if (panelRect == null)
            return;

        defaultAnchoredPosition = panelRect.anchoredPosition;
        capturedDefaultPosition = true;
    }

    // Moves the banner to the given anchored y (lowered further while coexisting with a clock),
    // keeping the default x.
    public void MoveToSpectatorSlot(float anchoredY)
    {
        if (panel == null)
            return;
        CaptureDefaultPositionIfNeeded();
        var panelRect = panel.transform as RectTransform;
        if (panelRect == null)
            return;
        // Renews the lease; Update restores the default slot unless a placement call comes again
        // within the next frame.
        lastSlotLeaseFrame = Time.frameCount;
        // E.g. anchoredY -120 while coexisting with a clock gives -172.
        var placement = new Vector2(defaultAnchoredPosition.x,
            CoexistsWithClock ? anchoredY - BelowClockOffset : anchoredY);
        // Skips the write when nothing changed, since callers may repeat this every frame.
        if (panelRect.anchoredPosition != placement)
            panelRect.anchoredPosition = placement;
    }

    // Keeps the banner's top edge at or below the given screen y, preserving the default x and
    // never moving above the default y.
    public void KeepBelowScreenY(float screenY)
    {
        if (panel == null)
            return;
        CaptureDefaultPositionIfNeeded();

        var panelRect = panel.transform as RectTransform;
        var parentRect = panelRect != null
            ? panelRect.parent as RectTransform
            : null;
        if (panelRect == null || parentRect == null)
            return;

        var canvas = panel.GetComponentInParent<Canvas>();
        // Overlay canvases need a null camera for the screen-to-local conversion.
        var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera
            : null;
        // The centre x is only a sample point; only the converted y is used.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parentRect, new Vector2(Screen.width * 0.5f, screenY), camera, out var screenLocal))
            return;

        // Solve the topmost anchored y such that the rect's top edge stays on or below the
        // screen line, relative to the parent's anchor point.
        var parentAnchorBottom = parentRect.rect.yMin + parentRect.rect.height * panelRect.anchorMin.y;
        // E.g. line at local y 200, anchor bottom 0, pivot 0.5, height 80: the top edge touches
        // the line at y 160.
        var requiredY = screenLocal.y - parentAnchorBottom
            - (1f - panelRect.pivot.y) * panelRect.rect.height;
        lastSlotLeaseFrame = Time.frameCount;
        // Min stops the banner rising above its default slot when the line is higher.
        var placement = new Vector2(defaultAnchoredPosition.x,
            Mathf.Min(defaultAnchoredPosition.y, requiredY));
        if (panelRect.anchoredPosition != placement)
            panelRect.anchoredPosition = placement;
    }

    // Restores the captured default position immediately.
    public void RestoreDefaultSlot()
    {
        // Cleared before the guards so the lease ends even when nothing can be moved.
        lastSlotLeaseFrame = -1;
        if (panel == null || !capturedDefaultPosition)
            return;

        var panelRect = panel.transform as RectTransform;
        if (panelRect == null)
            return;

        if (panelRect.anchoredPosition != defaultAnchoredPosition)
            panelRect.anchoredPosition = defaultAnchoredPosition;
    }

    // Restores the default slot once no placement request has refreshed it for more than one frame.
    private void Update()
    {
        // E.g. a lease taken at frame 10 survives frame 11 and is restored at frame 12.
        if (lastSlotLeaseFrame >= 0 && Time.frameCount - lastSlotLeaseFrame > 1)
            RestoreDefaultSlot();
    }

    // message: TMP text (color/size tags accepted, e.g. <color=green>Game On!</color>)
    // duration: seconds before auto-hide; pass 0 to leave it shown until the next Show call.
    // coexistWithClock: true when a clock is visible alongside the banner.
    public void Show(string message, float duration, bool coexistWithClock = false)
    {
        // Set before the null check so the flag matches the latest call even if nothing is shown.
        CoexistsWithClock = coexistWithClock;
        if (panel == null || messageText == null)
            return;
        // A new message restarts the timer, so the old timer cannot hide it early.
        if (hideCoroutine != null)
        {
            StopCoroutine(hideCoroutine);
            hideCoroutine = null;
        }
        messageText.text = message;
        panel.SetActive(true);
        // Zero or negative duration starts no timer.
        if (duration > 0f)
            hideCoroutine = StartCoroutine(HideAfter(duration));
    }

    private IEnumerator HideAfter(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        panel.SetActive(false);
        hideCoroutine = null;
    }

    public void PlaySfx(AudioClip clip)
    {
        if (clip == null || sfxSource == null)
            return;
        sfxSource.PlayOneShot(clip);
    }
}
