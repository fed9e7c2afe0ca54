// Stand-in des classes du jeu Lethal Company (Assembly-CSharp) : TimeOfDay (l'heure de la journée
// et la météo), WeatherEffect, LevelWeatherType et StormyWeather (l'orage).
using UnityEngine;
using Unity.Netcode;

public enum LevelWeatherType
{
    None = -1,
    DustClouds = 0,
    Rainy = 1,
    Stormy = 2,
    Foggy = 3,
    Flooded = 4,
    Eclipsed = 5
}

[System.Serializable]
public class WeatherEffect
{
    public bool effectEnabled;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }

    public bool currentDayTimeStarted;
    public float currentDayTime;
    public float normalizedTimeOfDay;
    public float totalTime;
    public float lengthOfHours = 100f;
    public int numberOfHours = 7;
    public float globalTimeSpeedMultiplier = 1f;
    public bool insideLighting;
    public WeatherEffect[] effects;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public Animator sunAnimator;

    private void Awake()
    {
        Instance = this;
    }

    // Avance l'heure tant que la journée est commencée.
    private void Update()
    {
        if (!currentDayTimeStarted)
        {
            return;
        }
        currentDayTime += Time.deltaTime * globalTimeSpeedMultiplier;
        totalTime = lengthOfHours * numberOfHours;
        normalizedTimeOfDay = Mathf.Min(currentDayTime / totalTime, 1f);
    }

    // Coupe tous les effets météo.
    public void DisableAllWeather(bool deactivateObjects = false)
    {
        foreach (WeatherEffect effet in effects)
        {
            effet.effectEnabled = false;
        }
    }
}

public class StormyWeather : MonoBehaviour
{
    public ParticleSystem staticElectricityParticle;

    // Objet chargé d'électricité statique (lu par réflexion).
    private GrabbableObject setStaticGrabbableObject;
}
