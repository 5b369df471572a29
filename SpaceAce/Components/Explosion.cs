/*
 * An animated visual that plays until the base Update reports Stopped, then deletes itself and
 * raises Finished. Owner and Type are carried for listeners.
 */
namespace SpaceAce.Components {
    public enum ExplosionType {
        Normal,
        Sun,
        Earth
    }

    public class Explosion : GameVisual {

        public object Owner { get; set; }
        public ExplosionType Type { get; set; }

        public event GameVisualEventHandler Finished;

        public Explosion(string image, int count, int frameDelay) :
            base(image, count, frameDelay)
        {
        }

        /// <summary>
        /// Resets playback to Forward so a reused explosion plays again.
        /// </summary>
        public override void Recycle() {
            base.Recycle();
            this.PlayState = PlayState.Forward;
        }

        protected override void SetCache() {
        }

        public override void Update() {
            base.Update();
            if (this.PlayState == PlayState.Stopped) {
                // Delete runs before Finished, so handlers see the explosion already removed.
                Delete();
                if (Finished != null) {
                    Finished(this, new GameVisualEventArgs());
                }
            }
        }


    }
}
