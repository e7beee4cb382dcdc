using UnityEngine;
using UnityEngine.EventSystems;

namespace TreasureMaps
{
    /// <summary>Attached to each minimap of the Hildir panel at runtime. Shows a tooltip
    /// when the pointer hovers the map.</summary>
    internal class MapTooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Topic;
        public string Text;

        public void OnPointerEnter(PointerEventData eventData) => HildirMapPanel.ShowTooltip(this);

        public void OnPointerExit(PointerEventData eventData) => HildirMapPanel.HideTooltip(this);

        /// <summary>
        /// Hides on disable and destroy as well as pointer exit, so a panel closed or rebuilt under
        /// the pointer leaves no tooltip behind.
        /// </summary>
        private void OnDisable() => HildirMapPanel.HideTooltip(this);

        private void OnDestroy() => HildirMapPanel.HideTooltip(this);
    }
}
