/*
 * Passes this trigger to HildirMapPanel.ShowTooltip when the pointer enters and to
 * HildirMapPanel.HideTooltip on pointer exit, on disable and on destroy, so its Topic and Text can
 * be shown while the element is hovered.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TreasureMaps
{
    internal class MapTooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Topic;
        public string Text;

        public void OnPointerEnter(PointerEventData eventData) { HildirMapPanel.ShowTooltip(this); }
        public void OnPointerExit(PointerEventData eventData) { HildirMapPanel.HideTooltip(this); }
        private void OnDisable() { HildirMapPanel.HideTooltip(this); }
        private void OnDestroy() { HildirMapPanel.HideTooltip(this); }
    }
}
