/*
 * A trigger that evaluates a shared NCalc expression and writes the result into one session
 * counter, slider or flag. Its mode picks which, and the "counter" attribute names it. It takes a
 * reference on the expression when awoken and releases it when removed or when the scene ends.
 * Depending on its options, the expression runs once on entry, every frame while the player stays
 * inside, or every Update in controller mode.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.elrevik.Helpers;
using Celeste.Mod.elrevik.Triggers;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.elrevik.Triggers
{
    [CustomEntity("ElreVik/SessionValuesOperationsTrigger")]
    public class SessionValuesOperationsTrigger : Trigger
    {
        bool OnlyOnEnter = true;
        bool ControllerMode = false;
        bool RemoveAfterFirstEnter = false;
        string name;

        Session session = null;


        string expression = "0";

        Mode mode = Mode.Counter;

        public SessionValuesOperationsTrigger(EntityData data, Vector2 offset)
            : base(data, offset)
        {
            mode = data.Enum<Mode>("Mode");
            name = data.Attr("counter");
            expression = data.Attr("expression","0");
            OnlyOnEnter = data.Bool("onlyOnEnter", true);
            ControllerMode = data.Bool("ControllerMode", false);
            RemoveAfterFirstEnter = data.Bool("removeAfterFirstEnter", false);
        }
        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            GenericNCalcExpressions.CreateExpression(expression);
        }
        
        public override void Removed(Scene scene){
            base.Removed(scene);
            EntityGone();
        }

        public override void SceneEnd(Scene scene){
            base.SceneEnd(scene);
            EntityGone();
        }
        void EntityGone() {
            GenericNCalcExpressions.RemoveExpression(expression);
        }

        public override void OnEnter(Player player)
        {
            // The session is captured on entry. Update also fills it from the current scene, which
            // controller mode needs because the player may never enter.
            session = player.SceneAs<Level>()?.Session;
            base.OnEnter(player);
            if (OnlyOnEnter && !ControllerMode) DoExpr();
            // Removal comes after the entry evaluation, so a one-shot trigger still applies its
            // value once.
            if (RemoveAfterFirstEnter) player.Scene.Remove(this);
        }
        public override void OnStay(Player player)
        {
            base.OnStay(player);
            if (!OnlyOnEnter && !ControllerMode) DoExpr();
        }

        public override void Update()
        {
            if (session == null) session = (Engine.Scene as Level)?.Session;
            base.Update();
            if (ControllerMode) DoExpr();
        }

        /// <summary>
        /// The fallback picks the result type: int for counters, float for sliders, bool for flags.
        /// So in flag mode a numeric result such as 1 becomes true, and a failed evaluation writes
        /// 0, 0f or false.
        /// </summary>
        void DoExpr() {
            if (mode == Mode.Counter) {
                session?.SetCounter(name,GenericNCalcExpressions.Evaluate(expression,0));
            } else if (mode == Mode.Slider) {
                session?.SetSlider(name,GenericNCalcExpressions.Evaluate(expression,0f));
                
            } else if (mode == Mode.Flag) {
                session?.SetFlag(name,GenericNCalcExpressions.Evaluate(expression,false));
            }
        }

        private enum Mode
        {
            Counter,
            Slider,
            Flag
        }
    }
}
