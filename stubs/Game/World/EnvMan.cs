// Stand-in for the game's EnvMan: the day length and the day and time of day from the synced world time.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800L;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;

    public int GetDay(double time) => (int)(time / m_dayLengthSec);

    public int GetDay() => GetDay(Now());

    /// <summary>0 at midnight, 0.5 at noon.</summary>
    public float GetDayFraction() => (float)(Now() % m_dayLengthSec / m_dayLengthSec);

    public bool IsDay()
    {
        float fraction = GetDayFraction();
        return fraction >= 0.25f && fraction <= 0.75f;
    }

    public bool IsNight() => !IsDay();
}
