// Stand-in for Rewired's action, input behavior and map category definitions.
namespace Rewired
{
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
        internal InputBehavior(int id, float buttonDeadZone)
        {
            this.id = id;
            this.buttonDeadZone = buttonDeadZone;
        }

        public int id { get; }
        public float buttonDeadZone { get; set; }
    }

    public sealed class InputMapCategory
    {
        internal InputMapCategory(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public int id { get; }
        public string name { get; }
    }
}
