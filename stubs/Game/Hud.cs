// Stand-in for Lethal Company's HUD and sound manager: the HUD's parts, the status effects shown, the scan
// ping counted down each frame, the diagetic volume kept as set.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public enum ScreenShakeType
{
    Small,
    Big,
    Long,
    VeryStrong
}

[System.Serializable]
public class HUDElement
{
    public CanvasGroup canvasGroup;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    public GameObject HUDContainer;
    public RawImage playerScreenTexture;
    public HUDElement Inventory;
    public HUDElement Chat;
    public HUDElement PlayerInfo;
    public HUDElement Tooltips;
    public HUDElement InstabilityCounter;
    public HUDElement Clock;
    public Animator statusEffectAnimator;
    public TextMeshProUGUI statusEffectText;
    public Animator scanEffectAnimator;
    public RectTransform[] scanElements = new RectTransform[0];
    public AudioSource UIAudio;
    public AudioClip scanSFX;
    // what DisplayStatusEffect showed, in order
    public readonly List<string> statusEffectsShown = new List<string>();
    private float playerPingingScan;

    private void Awake() => Instance = this;

    private void Update() => playerPingingScan -= Time.deltaTime;

    public void DisplayStatusEffect(string statusEffect)
    {
        statusEffectsShown.Add(statusEffect);
        if (statusEffectText != null) statusEffectText.text = statusEffect;
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        // no camera shake in the stand-in's world
    }
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance;

    private float currentDiageticVolume;

    private void Awake() => Instance = this;

    public void SetDiageticMasterVolume(float db) => currentDiageticVolume = db;
}
