using UnityEngine;
using UnityEngine.EventSystems;

namespace TreasureMaps;

internal class MapTooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public string Topic;
    public string Text;

    /// <summary>
    /// Also hide on disable and destroy, so no tooltip is left showing for an element that is gone.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData) => HildirMapPanel.ShowTooltip(this);
    public void OnPointerExit(PointerEventData eventData) => HildirMapPanel.HideTooltip(this);
    private void OnDisable() => HildirMapPanel.HideTooltip(this);
    private void OnDestroy() => HildirMapPanel.HideTooltip(this);
}
