// Stand-in for Unity's uGUI (UnityEngine.UI): only the panel image the chest window is drawn with.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color = Color.white;
    }
}
