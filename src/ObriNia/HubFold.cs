/*
 * Open state lives in the shared set `open`: membership of `key` means open, so folds sharing a
 * set and key move together. `Toggle` flips membership. `Snap` jumps straight to that state, and
 * `Tick` eases toward it each frame using unscaled time. `Apply` turns progress into the mark's
 * angle, the body's height and the rows' alpha.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ObriNia
{
  // A fold that opens and closes its body. It turns its mark between the shut and wide angles and
  // fades the rows in as the body grows to their height.
  internal sealed class HubFold
  {
    private const float Speed = 5f;

    internal System.Collections.Generic.HashSet<string> open;
    internal string key;
    internal RectTransform rows;
    internal RectTransform mark;
    internal UnityEngine.UI.LayoutElement body;
    internal CanvasGroup fade;
    internal float shut;
    internal float wide;
    /// <summary>
    /// Progress from 0 (shut) to 1 (open); at Speed 5 per second a full swing takes 0.2 s.
    /// </summary>
    private float at;

    internal void Toggle()
    {
      // Remove returns false only when the key was absent, so a single lookup either closes or
      // opens.
      if (!open.Remove(key))
        open.Add(key);
    }

    internal void Snap()
    {
      at = open.Contains(key) ? 1f : 0f;
      Apply();
    }

    internal void Tick()
    {
      if (body == null)
        return;
      at = Mathf.MoveTowards(at, open.Contains(key) ? 1f : 0f, Time.unscaledDeltaTime * Speed);
      Apply();
    }

    private void Apply()
    {
      float weight = Mathf.SmoothStep(0f, 1f, at);
      mark.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(shut, wide, weight));

      bool shown = at > 0f;
      if (body.gameObject.activeSelf != shown)
        body.gameObject.SetActive(shown);
      if (!shown)
        return;

      float grow = LayoutUtility.GetPreferredHeight(rows) * weight;
      // Changes under half a unit are skipped to avoid relayout every frame; a negative height is
      // LayoutElement's unset value and is always overwritten.
      if (Mathf.Abs(body.preferredHeight - grow) > 0.5f || body.preferredHeight < 0f)
        body.preferredHeight = body.minHeight = grow;

      fade.alpha = weight;
      // Rows take clicks only past 0.6 progress, so a nearly shut fold ignores them.
      fade.interactable = fade.blocksRaycasts = at > 0.6f;
    }
  }
}
