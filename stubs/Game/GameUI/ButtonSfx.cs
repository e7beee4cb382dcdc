// Stand-in for the game's ButtonSfx: a button's sounds, made (instantiated) when the pointer enters it and when it is clicked.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ButtonSfx : MonoBehaviour, IPointerEnterHandler
{
    public GameObject m_selectSfxPrefab;
    public GameObject m_enterSfxPrefab;
    public float m_sfxSeconds = 1f;

    private void Awake()
    {
        Button button = GetComponent<Button>();
        if (button != null)
        {
            button.onClick.AddListener(() => Play(m_selectSfxPrefab));
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        Play(m_enterSfxPrefab);
    }

    private void Play(GameObject prefab)
    {
        if (prefab != null)
        {
            Destroy(Instantiate(prefab, transform.position, Quaternion.identity), m_sfxSeconds);
        }
    }
}
