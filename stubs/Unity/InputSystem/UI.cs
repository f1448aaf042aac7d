// Stand-in for Unity's Input System (UnityEngine.InputSystem.UI): the UI input module, a plain
// component (UI Toolkit panels here take their clicks from UnityEngine.UIElements.Panels).
namespace UnityEngine.InputSystem.UI
{
    public partial class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule
    {
    }
}
