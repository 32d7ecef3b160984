// Stand-in for Rewired's action, input behavior and map category definitions.
namespace Rewired
{
    /// <summary>
    /// Only id, name and behavior id; Rewired's InputAction carries more, such as type.
    /// </summary>
    public sealed class InputAction
    {
        internal InputAction(int id, string name, int behaviorId)
        {
            this.id = id;
            this.name = name;
            this.behaviorId = behaviorId;
        }

        public int id { get; }
        public string name { get; }
        public int behaviorId { get; }
    }

    public sealed class InputBehavior
    {
        internal InputBehavior(float buttonDeadZone)
        {
            this.buttonDeadZone = buttonDeadZone;
        }

        public float buttonDeadZone { get; set; }
    }

    public sealed class InputMapCategory
    {
        internal InputMapCategory(int id)
        {
            this.id = id;
        }

        public int id { get; }
    }
}
