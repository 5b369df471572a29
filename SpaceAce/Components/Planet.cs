/*
 * A damageable, optionally spinning planet. Hit lowers a target HP, scaled by Defense, and starts
 * a 15-tick blink. Update eases the displayed HP toward that target, blinks the second child of
 * _main and places the health bar. SetHealthBar must run before Update can draw a bar and before
 * HideHealth is called. Once the target falls to zero or below, Dead marks the planet and raises
 * Died.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SpaceAce.Components
{
    public class Planet : GameVisual
    {
        public double AutoRotate { get; set; }
        public double Defense { get; set; }
        public bool IsDead { get; set; }

        private int _damageCounter;
        private HealthBar _health = null;
        private double _healthBarOffset;

        private double _hp = 1.0, _targetHP = 1.0;
        public double HP { get { return _hp; } }

        public int Value { get; set; }

        public event GameVisualEventHandler Died;

        public Planet(string image) : base(image, 1, 1) 
        {
            _hp = 1.0;
            _targetHP = _hp;
            Defense = 1.0;
            IsDead = false;
            AutoRotate = 0.0;
        }

        /// <summary>
        /// _health is null until SetHealthBar has run.
        /// </summary>
        public void HideHealth()
        {
            _health.Visibility = Visibility.Collapsed;
        }

        public void SetHealthBar(double xPos)
        {
            _healthBarOffset = xPos;
            _health = new HealthBar();
            _health.Value = 1.0;

            Children.Add(_health);

            _health.SetBarBrush(App.Current.Resources["EnergyBarRed"] as Brush);

            _health.SetSize(new Size(8, 64));
        }

        public override void Update()
        {
            base.Update();

            Rotation += AutoRotate;

            if (_damageCounter > 0)
            {
                _damageCounter--;

                if (_damageCounter <= 0)
                {
                    // This assumes _main holds at least two children. The second child is hidden
                    // when the counter expires.
                    _main.Children[1].Visibility = Visibility.Collapsed;
                }
                else
                {
                    if (_main.Children[1].Visibility == Visibility.Collapsed) _main.Children[1].Visibility = Visibility.Visible;

                    // Bits 0 and 1 of the counter alternate the opacity between 0.5 and 0.2 every
                    // two ticks.
                    if ((_damageCounter & 0x03) <= 1)
                    {
                        _main.Children[1].Opacity = 0.5;
                    }
                    else
                    {
                        _main.Children[1].Opacity = 0.2;
                    }
                }
            }

            // The displayed HP moves 0.005 per tick and is clamped so it never overshoots. For
            // example, a 0.3 hit at Defense 1 takes 60 ticks to show fully.
            if (_targetHP < _hp)
            {
                _hp -= 0.005;
                if (_targetHP > _hp) _hp = _targetHP;
            }
            else if (_targetHP > _hp)
            {
                _hp += 0.005;
                if (_targetHP < _hp) _hp = _targetHP;
            }

            if (_health != null)
            {
                _health.Value = _hp;

                Canvas.SetLeft(_health, x + _healthBarOffset);
                Canvas.SetTop(_health, y);

                _health.Update();
            }
        }

        public void Hit(double strength)
        {
            // While IsDead is set, further hits are ignored, so Hit raises Died at most once.
            if (IsDead == false)
            {
                _targetHP -= strength * Defense;

                _damageCounter = 15;

                if (_targetHP <= 0.0)
                {
                    Dead();                    
                }
            }
        }

        public void Dead()
        {
            IsDead = true;
 
           if (Died != null)
           {
               // The event arguments are passed as null.
               Died.Invoke(this, null);
           }
        }
    }
}
