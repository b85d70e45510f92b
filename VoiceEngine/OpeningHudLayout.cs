using System;
using System.Linq;

namespace VoiceEngine;

/// <summary>
/// Asset-independent vertical HUD contract. Callers can preserve their legacy
/// title position by passing <c>max(legacy title top, HintStackBottom)</c> so
/// unusually tall hints are never covered.
/// </summary>
public readonly struct OpeningHudLayout
{
    public OpeningHudLayout(
        float hintTop,
        float hintHeight,
        float hintGap,
        float minimumTitleTop,
        float titleClearance)
    {
        HintTop = hintTop;
        HintHeight = hintHeight;
        HintGap = hintGap;
        MinimumTitleTop = minimumTitleTop;
        TitleClearance = titleClearance;
    }

    public float HintTop { get; }
    public float HintHeight { get; }
    public float HintGap { get; }
    public float MinimumTitleTop { get; }
    public float TitleClearance { get; }

    /// <summary>
    /// Bottom edge of the hint stack; gaps fall only between slots. Example: top 10, height 20, gap
    /// 5, 3 slots gives 10 + 60 + 10 = 80.
    /// </summary>
    public float HintStackBottom(int slotCount)
    {
        // With no slots this returns 0 rather than HintTop, so the title falls back to
        // MinimumTitleTop.
        if (slotCount <= 0) return 0f;
        return HintTop + slotCount * HintHeight + (slotCount - 1) * HintGap;
    }

    public float SplashTitleTop(int configuredHintSlots) =>
        Math.Max(MinimumTitleTop, HintStackBottom(configuredHintSlots) + TitleClearance);
}
