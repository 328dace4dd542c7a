// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): only the members FutureTrain's scripts call; written from those callers.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Shows a UI tree: rootVisualElement sits on the document's own panel from the start (stretched to it), and
    /// holds a clone of visualTreeAsset once the component is enabled (or first asked for its root with an asset
    /// set); the clone is made once. The panel is ticked while the component is enabled and is emptied on destroy.
    /// </summary>
    public class UIDocument : MonoBehaviour
    {
        public PanelSettings panelSettings;
        public VisualTreeAsset visualTreeAsset;
        public float sortingOrder;

        [System.NonSerialized] readonly Panel ownPanel;
        [System.NonSerialized] readonly TemplateContainer root;
        [System.NonSerialized] VisualTreeAsset cloned;

        public UIDocument()
        {
            ownPanel = new Panel(false);
            root = new TemplateContainer { name = "UIDocument-root", pickingMode = PickingMode.Ignore };
            root.StretchToParentSize();
            ownPanel.visualTree.Add(root);
        }

        public VisualElement rootVisualElement
        {
            get { BuildTree(); return root; }
        }

        /// <summary>The panel the root sits on.</summary>
        public Panel documentPanel => ownPanel;

        void BuildTree()
        {
            ownPanel.settings = panelSettings;
            if (visualTreeAsset == null || cloned != null) return;
            cloned = visualTreeAsset;
            visualTreeAsset.CloneTree(root);
        }

        private void OnEnable()
        {
            BuildTree();
            ownPanel.active = true;
        }

        private void OnDisable()
        {
            ownPanel.active = false;
        }

        private void OnDestroy()
        {
            ownPanel.Dispose();
        }
    }
}
