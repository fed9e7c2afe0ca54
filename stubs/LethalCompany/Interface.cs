// Stand-in des classes du jeu Lethal Company (Assembly-CSharp) : HUDManager (l'interface du
// joueur, les secousses de caméra), HUDElement, ScreenShakeType et SoundManager (les sons d'ambiance).
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public enum ScreenShakeType
{
    Big,
    Small,
    Long,
    VeryStrong
}

[System.Serializable]
public class HUDElement
{
    public CanvasGroup canvasGroup;
    public float targetAlpha;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public HUDElement Clock;

    // Secousses demandées, dans l'ordre des appels.
    public List<ScreenShakeType> secousses = new List<ScreenShakeType>();

    private void Awake()
    {
        Instance = this;
    }

    public void ShakeCamera(ScreenShakeType shakeType)
    {
        secousses.Add(shakeType);
    }
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance { get; private set; }

    public AudioSource ambienceAudio;
    public AudioSource ambienceAudioNonDiagetic;

    private void Awake()
    {
        Instance = this;
    }
}
