/*
 * Character extends GameVisual with health, death, firing and step-wise movement, and lets outside
 * code veto or react to each of these through events. Movement goes through GetNextPosition, which
 * asks CanCharacterMove and CheckPosition for each quarter step. SetNewPosition then writes x and
 * y and raises ItemCheck and CharacterMoved. Firing and death raise WeaponFire and CharacterDied
 * first, and a handler that sets Cancel blocks the counter update or keeps IsDead false. Reset
 * brings HP back to 1 and clears IsDead.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Liquid;
using Liquid.Components;


namespace SpaceAce.Components
{
	public class Character : GameVisual
	{
		#region Fields

		private DirectionFacing _facing = DirectionFacing.Right;

		/// <summary>
		/// Fire does anything only while this is zero or less.
		/// </summary>
		protected int LastFireCounter;
		protected bool IsStopped = true;

		private int _combat;
		private int _defence;

		#endregion

		#region Properties

        public int Index { get; set; }
		public int ServerID { get; set; }
		public bool IsRemote { get; set; }
		public bool IsDead { get; set; }
		public double HP { get; set; }
		public string DisplayName { get; set; }
		public int Value { get; set; }

		/// <summary>
		/// Facing left mirrors the visual by setting ScaleX to -1, and facing right sets it back to
		/// 1; _main's left offset is 0 either way.
		/// </summary>
		public virtual DirectionFacing Facing
		{
			get { return _facing; }
			set
			{
				_facing = value;

				if(_facing == DirectionFacing.Left)
				{
					this.ScaleTransform.ScaleX = -1;
					Canvas.SetLeft(_main, 0);
				}
				else
				{
					Canvas.SetLeft(_main, 0);
					this.ScaleTransform.ScaleX = 1;
				}
			}
		}

		#endregion

		#region Events

		public event GameVisualEventHandler CanCharacterMove;
		public event GameVisualEventHandler ItemCheck;
		public event GameVisualEventHandler CharacterMoved;
		public event GameVisualEventHandler WeaponFire;
		public event GameVisualEventHandler CharacterDied;
        public event GameVisualEventHandler CharacterSelected;
        public event CharacterEventHandler CharacterAction;
		public event CharacterEventHandler CharacterStopped;

		#endregion

		#region Constructors

		public Character(string image, int count, int delay) : base(image, count, delay)
		{
            ServerID = -1;
			Index = 1;
			IsRemote = false;
			DisplayName = String.Empty;
			Value = 10;
		}

		#endregion

		#region Virtual Methods

		public override void Reset()
		{
			base.Reset();

			IsDead = false;
			HP = 1;
		}

		public virtual Character Clone()
		{
			return null;
		}

		/// <summary>
		/// A CharacterDied handler that sets Cancel keeps the character alive, though HP stays
		/// wherever the caller left it, for example 0 after WeaponHit.
		/// </summary>
		public virtual void Died()
		{
            GameVisualEventArgs args = new GameVisualEventArgs();

            if (CharacterDied != null)
            {
                CharacterDied(this, args);
            }

            if (!args.Cancel)
            {
                IsDead = true; 
            }	
		}

		public override void Stop()
		{
			base.Stop();

			if(CharacterStopped != null)
			{
				CharacterStopped(this, new CharacterEventArgs());
			}
		}

		public virtual void Start()
		{
			IsStopped = false;
		}

		public override void Update()
		{
			base.Update();
		}

		/// <summary>
		/// A cancelled non-speculative shot calls CannotFireTargetBlocked, while a cancelled
		/// speculative shot is dropped silently.
		/// </summary>
		public virtual void Fire(bool speculative) // Speculative = when not confirmed by server yet (i.e. remote player shows response immediately then waits for confirmation)
		{
			if(LastFireCounter <= 0)
			{
				GameVisualEventArgs args = new GameVisualEventArgs();

				if(WeaponFire != null)
				{
					WeaponFire(this, args);
				}

				if(!args.Cancel) // Fire Weapon
				{
					UpdateFireCounters();
				}
				else if(speculative == false)
				{
					CannotFireTargetBlocked();
				}
			}
		}

		public virtual void WeaponHit(double strength) // Someone shot me!
		{
			// For example, HP 1 hit with strength 1.5 gives -0.5, which is clamped to 0 before
			// Died runs.
			this.HP -= strength;

			// A hit leaving zero or less health kills the character.
			if(this.HP <= 0)
			{
				this.HP = 0;
				Died();
			}
		}

		public override string ToString()
		{
			return DisplayName;
		}

		#endregion

		#region Private Methods

		protected void UpdateFireCounters()
		{
		}

		protected virtual void CannotFireTargetBlocked()
		{
		
		}
		
		protected virtual bool CheckPosition(Point newPosition, double scope)
		{
			return true;
		}

		protected void RaiseCharacterAction(CharacterEventArgs args)
		{
			if(CharacterAction != null)
			{
				CharacterAction(this, args);
			}
		}

		private void TryMove(Point direction)
		{
			Point newPosition = GetNextPosition(direction, this.Rotation);

			SetNewPosition(newPosition);

			if(CharacterMoved != null)
			{
				CharacterMoved(this, new GameVisualEventArgs());
			}
		}

		/// <summary>
		/// ItemCheck is raised before CharacterMoved, so item handlers see the new position first.
		/// </summary>
		protected void SetNewPosition(Point newPosition)
		{
			this.x = newPosition.X;
			this.y = newPosition.Y;

			if(ItemCheck != null)
			{
				ItemCheck(this, new GameVisualEventArgs());
			}

			if(CharacterMoved != null)
			{
				CharacterMoved(this, new GameVisualEventArgs());
			}
		}

		protected virtual Point GetNextPosition(Point dir, double rotation)
		{
			Point pos = new Point(this.x, this.y);
			Point model = new Point(this.x, this.y);

			GameVisualEventArgs args;

			// Four movement proposals are made per call, each a quarter of dir, so a refused
			// proposal stops the move part way.
			for(int m = 0; m < 4; m++)
			{
				// Each proposal starts from the last accepted position, so a refused quarter is
				// skipped but later quarters may still pass. For example, dir (8,0) from x 10 with
				// only the second quarter refused ends at x 16. Rotation is set only when some
				// quarter is accepted.
				model = new Point(pos.X, pos.Y); // Propose new position to model
				model.X += dir.X * .25; // Apply new position to model
				model.Y += dir.Y * .25; // Apply new position to model
				
				args = new GameVisualEventArgs(model);
				args.Direction = dir;

				if(CanCharacterMove != null)
				{
					CanCharacterMove(this, args);
				}

				if(!args.Cancel) // Client code said it's ok
				{
					if(CheckPosition(model, 1)) // We can move there
					{
						pos = new Point(model.X, model.Y);
			            this.Rotation = rotation;
					}
				}
			}

			return pos;
		}

		/// <summary>
		/// Alive characters sit at z 1 with full opacity, above dead ones.
		/// </summary>
		protected virtual void SetupAliveAnimations()
		{
			this.z = 1;
			this.Opacity = 1;
		}

		/// <summary>
		/// Dead characters drop to z 0 at 0.6 opacity, so living ones on the same canvas draw over
		/// them.
		/// </summary>
		protected virtual void SetupDeadAnimations()
		{
			this.z = 0;
			this.Opacity = 0.6;
		}

		#endregion

		#region Events

		void Character_AnimationFinished(object sender, GameVisualEventArgs e)
		{
		}

		#endregion
	}
}
