using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Liquid;
using Liquid.Components;


namespace SpaceAce.Components
{
    public class GameVisual : Canvas
	{
		#region Fields

		public event GameVisualEventHandler CanElementMove;
		public event GameVisualEventHandler RemoveElement;

		protected Canvas _main = new Canvas();

		private string _extension = ".png";
		private List<Point> _transformedPoints = new List<Point>();
		private Image _shadow;
		private int _initialHideCounter = 0;

		#endregion

		#region Properties

		protected int MoveSteps { get; set; } // How many move updates per "screen update" (should always be 1 or greater)

		public string ID { get; set; }

		public List<Point> TransformedPoints
		{
			get { return _transformedPoints; }
		}

		public TranslateTransform TranslateTransform  { get; set; }
		public ScaleTransform ScaleTransform { get; set; }
		public RotateTransform RotationTransform { get; set; }

		public ScaleTransform ShadowScaleTransform { get; set; }
		public RotateTransform ShadowRotationTransform { get; set; }

		public PlayState PlayState { get; set; }
		public LoopState LoopState { get; set; }
		public List<int> Frames { get; set; } // List of images/frames to show for current animation
		public int CurrentFrame { get; set; } // Current index in "Frames" list

		public string ShadowImage { get; set; }
		public int Index { get; set; }
        public double ShadowOffset { get; set; }
        public double ShadowOpacity { get; set; }

		#region Position & Dimensional Properties

		public Point Center
		{
			get { return new Point(this.x + (this.Width * .5), this.y + (this.Height * .5)); }
		}

		public virtual double x 
		{
			get { return TranslateTransform.X; }
			set
			{
				// NaN positions are ignored so a bad calculation cannot corrupt the transform.
				if(Double.IsNaN(value)) { return; }
				TranslateTransform.X = value;
				PositionUpdated();
			}
		}

		public virtual double y
		{
			get { return TranslateTransform.Y; }
			set
			{
				if(Double.IsNaN(value)) { return; }
				TranslateTransform.Y = value;
			 	PositionUpdated();
			}
		}
		
		public int z
		{
			get { return Canvas.GetZIndex(this); }
			set { Canvas.SetZIndex(this,  value); }
		}

		public virtual double Rotation
		{
			get { return RotationTransform.Angle; }
			set
			{
				// The shadow follows the main image's normalized angle so both stay aligned.
				RotationTransform.Angle = Common.NormalizeAngle(value);
				this.ShadowRotationTransform.Angle = this.RotationTransform.Angle;
			}
		}
		
		#endregion

		#region Movement Properties

		public Point Direction {get; set;} // Current direction, i.e. pixels to move
		public Point Speed {get; set;} // Pixels to move in currently allowable direction
		public double TurningSpeed {get; set;} // Degrees to rotate per second/move
		public Point[] CollisionPoints {get; set;} // Points on object to check collisions
		public int Wait { get; set; } // Delay between moving to the next animation frame                
		public string OriginalImageString { get; set; }

		#endregion
		
		#region GameEngine Status Properties

		public bool UpdateThisTurn { get; set; }
		public bool SmallUpdateThisTurn { get; set; }

		#endregion

		#endregion

		#region Constructors

		public GameVisual(string image, string ext, int count, int frameDelay)
		{
			_extension = ext;
			Construct(image, count, frameDelay);
		}

		public GameVisual(string image, int count, int frameDelay)
		{
			Construct(image, count, frameDelay);
		}

		private void Construct(string image, int count, int frameDelay)
		{
			this.IsHitTestVisible = false;

			_main = new Canvas();
			_main.RenderTransform = new RotateTransform();
			this.Children.Add(_main);
			
			OriginalImageString = image;
            CollisionPoints = null;
			MoveSteps = 1;
			Frames = new List<int>();
			CurrentFrame = 0;
			PlayState = PlayState.Forward;
			LoopState = LoopState.PlayOnce;

			TranslateTransform = new TranslateTransform();
			ScaleTransform = new ScaleTransform();

            ShadowRotationTransform = new RotateTransform();
			RotationTransform = new RotateTransform();

			ShadowImage = String.Empty;
			Wait = 0;
			Index = 0;
            ShadowOffset = 0;

			ResetVisual(image, count, frameDelay);

			// Rotation is applied before scale and translation so the sprite turns about its own
			// origin and only then moves to x,y.
			TransformGroup transGroup = new TransformGroup();
			transGroup.Children.Add(RotationTransform);
			transGroup.Children.Add(ScaleTransform);
			transGroup.Children.Add(TranslateTransform);
			_main.RenderTransform = transGroup;

			// Hidden until the first image reports its size; UpdateHiddenState then shows it one
			// tick later.
			_main.Opacity = 0;

			Reset();
			SetCache();
		}

		#endregion

		#region Virtual Functions

		public virtual void Recycle()
		{
			this.CurrentFrame = 0;
			this.PlayState = PlayState.Forward;
			this.Wait = 0;
			ScaleTransform.ScaleX = 1;
			ScaleTransform.ScaleY = 1;
			this.Rotation = 0;
			this.Visibility = Visibility.Visible;

			for(int p = 0; p < _main.Children.Count; p++)
			{
				// The first child is the first animation frame, so recycling returns the visual to
				// its starting image.
				if(p == 0) // First child is always main image
				{
					_main.Children[p].Visibility = Visibility.Visible;
				}
				else
				{
					_main.Children[p].Visibility = Visibility.Collapsed;					
				}
			}

			Reset();
		}

		public void Recycle(string image, int count, int frameDelay)
		{
			OriginalImageString = image;
			this.CurrentFrame = 0;
			ScaleTransform.ScaleX = 1;
			ScaleTransform.ScaleY = 1;
			this.Rotation = 0;
			this.Visibility = Visibility.Visible;

			ResetVisual(image, count, frameDelay);

			Reset();
		}

		public virtual void PositionUpdated()
		{

		}

		protected virtual void SetCache()
		{			
			// A bitmap cache is only set when there is exactly one image, since frame swapping
			// would invalidate it each change.
			if(_main.Children.Count == 1)
			{		
				_main.CacheMode = new BitmapCache();
			}
		}

		#region HitTesting

		/// <summary>
		/// Returns the two relevant center points for a given image. Essentially, these are the points
		/// that we want to check for collisions when testing a shot fired across an image. We only
		/// need to check the image's widest dimension's center points since that will give us our
		/// widest threat area.
		/// </summary>
		public void GetHitTestCenters(out Point left, out Point right)
		{
			if(this.Width > this.Height)
			{
				left = new Point(this.x, this.y + (this.Height * .5));
				right = new Point(this.x + this.Width, left.Y);
			}
			else
			{
				left = new Point(this.x + (this.Width * .5), this.y);
				right = new Point(left.X, this.y + this.Height);
				
			}
		}

		public bool IsShadowEnabled()
		{
			return _shadow != null && this.Children.Contains(_shadow);
		}

		public void SetShadowEnabledState(bool state, double offset, double opacity)
		{
			// Nothing happens without a shadow image path, including disabling an existing shadow.
			if(ShadowImage.Length == 0) { return; }

			if(state == true && _shadow == null)
			{
				_shadow = new Image()
				{
					Source = new BitmapImage(new Uri(ShadowImage, UriKind.Relative)),
					Stretch = Stretch.None,
					Opacity = opacity
				};

				Canvas.SetLeft(_shadow, 2);
				Canvas.SetTop(_shadow, offset);
				_shadow.RenderTransform = this.ShadowRotationTransform;

				// Inserted at index 0 of the outer canvas so it draws beneath _main.
				this.Children.Insert(0, _shadow); // Always want the shadow "under" our
			}
			else if(state == false && _shadow != null)
			{
				this.Children.Remove(_shadow);
				_shadow = null;
			}
		}
        
		#endregion

		/// <summary>
		/// Readies a given game visual for reuse, by setting initial states etc. It does NOT create a new
		/// player by directly calling Construct() so that it can be invoked by an object pool.
		/// </summary>
		/// <param name="image"></param>
		/// <param name="count"></param>
		/// <param name="frameDelay"></param>
		public void ResetVisual(string image, int count, int frameDelay)
		{
			//
			// IMPORTANT NOTE: This method can not create new objects since it's used by the object
			// pool to either create new visuals, or reuse old ones. I.e. don't call methods that
			// create new objects that get persisted, i.e. being added as a child or or made into
			// a property etc. This will break the Deleter since the Pool will try to recreate the
			// same way and these new items already exist (leading to a dictionary "duplicate key"
			// error.
			//

			_main.Children.Clear();

			Frames = new List<int>();
			CurrentFrame = 0;
			PlayState = PlayState.Forward;
			LoopState = LoopState.PlayOnce;
			Wait = 0;

			// With an empty image there are no children and no frames, so UpdateFrame returns
			// early.
			if(image.Length == 0) { return; } // No image to generate

			// Frame files are numbered from 1 and named image_N plus the extension; child index
			// f-1 holds frame f, which is the index Frames stores.
			for(int f = 1; f <= count; f++) // One image per animation frame
			{
				Image main = AddImage(image + "_" + f.ToString() + _extension, false);
				
				if(f == 1)
				{
					main.Visibility = Visibility.Visible; // Start at the first animation
				}
			}
			
			// Appends to the Frames list just cleared above, so only this animation is present.
			Add1TimeAnimation(count, frameDelay);
		}

		/// <summary>
		/// Repeats each frame index frameDelay times so every image is shown for that many ticks.
		/// Example: count 3, frameDelay 2 gives 0,0,1,1,2,2. A frameDelay of zero leaves Frames
		/// empty and the animation never plays.
		/// </summary>
		public void Add1TimeAnimation(int count, int frameDelay)
		{
			for(int i = 0; i < count; i++) // Normal one shot animation
			{
				for(int j = 0; j < frameDelay; j++)
				{
					Frames.Add(i);
				}
			}
		}

		public virtual void Reset()
		{
			Direction = new Point();
			Speed = new Point();

			TurningSpeed = 1;
			UpdateThisTurn = true;
		}

		public virtual void Update()
		{
			Move();
			UpdateFrame();
		}

		public virtual void Stop()
		{
			
		}

		public virtual void UpdateHiddenState()
		{
			if(_initialHideCounter > 0)
			{
				_initialHideCounter -= 1;

				if(_initialHideCounter == 0)
				{
					_main.Opacity = 1;
				}
			}
		}

		public virtual void UpdateFrame()
		{
			UpdateHiddenState();

			if(Frames.Count == 0) { return; } // We really don't have any frames

			// Captured before advancing so the previous frame can be hidden if the index changes.
			UIElement old = _main.Children[Frames[CurrentFrame]];

			// While Wait is above zero the frame holds still and Wait counts down by one per tick.
			if(Wait == 0) // If we're waiting, we aren't incrementing... one tick wasted
			{
				switch(PlayState)
				{
					case PlayState.Forward:
						// Frames holds one entry per tick, so CurrentFrame walks ticks, and the
						// image shown only changes when Frames maps to a new child.
						if(CurrentFrame < Frames.Count - 1) // If we can play forwards one more frame
						{
							CurrentFrame += 1;
						}
						else if(LoopState == LoopState.Loop)
						{
							CurrentFrame = 0;
						}
						else
						{
							// A one-shot animation stays on its last frame once stopped.
							PlayState = PlayState.Stopped;
						}
						break;
					case PlayState.Backward:
						if(CurrentFrame > 0)
						{
							CurrentFrame -= 1;
						}
						else if(LoopState == LoopState.Loop)
						{
							CurrentFrame = Frames.Count - 1;
						}
						else
						{
							PlayState = PlayState.Stopped;
						}
						break;
				}
			}
			else
			{
				Wait -= 1;
				if(Wait < 0){ Wait = 0; }
			}

			UIElement newUI = _main.Children[Frames[CurrentFrame]];

			// Switching only on a real change avoids toggling visibility every tick while one
			// image repeats.
			if(old != newUI) // If we have changed frames...
			{
				old.Visibility = Visibility.Collapsed; // Hide old frame
				newUI.Visibility = Visibility.Visible; // Show new frame
			}
		}

		public virtual void Move()
		{
			// With no subscriber to CanElementMove the visual never moves, even with a direction
			// set.
			if(this.Direction.X != 0 || this.Direction.Y != 0) // If we're not moving, no need to run this code/raise the event below
			{
				GameVisualEventArgs args = new GameVisualEventArgs();

				if(CanElementMove != null) // Only ask other objects if we can move if there are subscribers
				{
					// The proposed position is Direction times Speed per axis, e.g. direction
					// (1,-1) and speed (3,2) moves by (3,-2); handlers may change NewPosition or
					// cancel.
					args.NewPosition = new Point(this.x + (this.Direction.X * this.Speed.X), this.y + (this.Direction.Y * this.Speed.Y));
					CanElementMove(this, args);

					if(!args.Cancel)
					{
						this.x = args.NewPosition.X; // We're in canvas, so relative is still absolute
						this.y = args.NewPosition.Y; // We're in canvas, so relative is still absolute
					}
				}
			}
		}

		public bool RoughHitTest(GameVisual element)
		{
			double currentX = this.x + (this.Width * .5);
			double currentY = this.y + (this.Height * .5);

			// Coarse test: true when this visual's center lies within a box three times the
			// other's size, extending one width and height beyond each side.
			return element != null && currentX >= element.x - element.Width && currentX < element.x + (element.Width * 2) && currentY >= element.y - element.Height && currentY < element.y + (element.Height * 2);
		}

		public virtual bool HitTest(GameVisual element)
		{
			Rect sr = new Rect(this.x, this.y, this.Width, this.Height);
			// The other box is shifted 5 pixels up and left but grown only 5, so its right and
			// bottom edges stay where they were.
			Rect er = new Rect(element.x - 5, element.y - 5, element.Width + 5, element.Height + 5);

			// Corner checks in both directions catch one box containing another, but not two boxes
			// crossing with no corner inside the other.
			if(	(er.Left >= sr.Left && er.Left < sr.Right && er.Top >= sr.Top && er.Top < sr.Bottom) ||
				(er.Right >= sr.Left && er.Right < sr.Right && er.Top >= sr.Top && er.Top < sr.Bottom) ||
				(er.Left >= sr.Left && er.Left < sr.Right && er.Bottom >= sr.Top && er.Bottom < sr.Bottom) ||
				(er.Right >= sr.Left && er.Right < sr.Right && er.Bottom >= sr.Top && er.Bottom < sr.Bottom))
			{
				return true;
			}

			if(	(sr.Left >= er.Left && sr.Left < er.Right && sr.Top >= er.Top && sr.Top < er.Bottom) ||
				(sr.Right >= er.Left && sr.Right < er.Right && sr.Top >= er.Top && sr.Top < er.Bottom) ||
				(sr.Left >= er.Left && sr.Left < er.Right && sr.Bottom >= er.Top && sr.Bottom < er.Bottom) ||
				(sr.Right >= er.Left && sr.Right < er.Right && sr.Bottom >= er.Top && sr.Bottom < er.Bottom))
			{
				return true;
			}

			return false;
		}

		public bool HitTest(Point p)
		{
			return p.X >= this.x && p.X < this.x + this.Width && p.Y >= this.y && p.Y < this.y + this.Height;
		}

		public int HitTest(UIElement element, int startPointIndex, int length)
		{
			Point pos = new Point(Canvas.GetLeft(element), Canvas.GetTop(element));
            Size size;
			
			if(element is GameVisual)
			{				
				pos = new Point((element as GameVisual).x, (element as GameVisual).y); // Game visuals are placed by their translate transform
			    size = new Size((double)element.GetValue(Canvas.WidthProperty), (double)element.GetValue(Canvas.HeightProperty));
            }
            else
            {
            	size = new Size((double)element.GetValue(FrameworkElement.ActualWidthProperty), (double)element.GetValue(FrameworkElement.ActualHeightProperty));
			}

			return HitTest(pos, size, startPointIndex, length);
		}

		/// <summary>
		/// Returns the offset, counted from startPointIndex, of the single collision point inside
		/// the box at pos/size, -1 when none is inside, and 999 when two or more are. Example: with
		/// startPointIndex 4 and a hit on point 6, the result is 2, not 6.
		/// </summary>
		public int HitTest(Point pos, Size size, int startPointIndex, int length) // Range in pixels
		{
			// The transformed points are computed but the loop below reads _transformedPoints, so
			// UpdateTransformedPoints must have run for the current rotation first or stale
			// positions are tested.
			GetTransformedCollisionPoints(startPointIndex, length);

			int ret = -1;
			int index = 0;
			int count = 0;

			// Indexes _transformedPoints by absolute position, so it must hold at least
			// startPointIndex + length entries.
			for(int h = startPointIndex; h < startPointIndex + length; h++)
			{
				Point p = _transformedPoints[h];

				// Transformed points are relative to the visual, so x and y are added to put them
				// in canvas space before comparing.
				if(p.X + this.x >= pos.X && p.X + this.x < pos.X + size.Width && p.Y + this.y >= pos.Y && p.Y + this.y < pos.Y + size.Height)
				{
					ret = index;
					count += 1;
				}

				index += 1;
			}

			if(count > 1) // Two or more hit points hit the element
			{
				ret = 999; // Special code indicating more than one point hit it				
			}

			return ret;
		}

        public void UpdateTransformedPoints()
        {
            // Throws if CollisionPoints is null, which it is after construction and after Dispose.
            _transformedPoints = GetTransformedCollisionPoints(0, CollisionPoints.Length);
        }

		/// <summary>
		/// Return collision points transformed for the current rotation
		/// </summary>
		public List<Point> GetTransformedCollisionPoints()
		{
			return GetTransformedCollisionPoints(0, CollisionPoints.Length);
		}

		/// <summary>
		/// Rotates each collision point about the visual's center by the current rotation, using
		/// the X/Z plane of a Y-axis rotation as the 2D plane. Example: on a 40x20 visual, point
		/// (30,10) becomes (10,0) around the center, is rotated, then shifted back by (20,10).
		/// </summary>
		public List<Point> GetTransformedCollisionPoints(int startPointIndex, int length)
		{
			Point3 a;
			// The angle is negated so the Y-axis rotation turns the points the same way as the
			// on-screen RotateTransform.
			Matrix3D matrix = MatrixUtility.CreateRotationY(MatrixUtility.DegToRad(-Rotation));
			List<Point> transformedPoints = new List<Point>();

			double halfWidth = this.Width * .5;
			double halfHeight = this.Height * .5;

			for(int p = startPointIndex; p < startPointIndex + length; p++)
			{
				Point oldPoint = CollisionPoints[p];
				
				a = new Point3(oldPoint.X - halfWidth, 0, oldPoint.Y - halfHeight);
				a = MatrixUtility.ApplyMatrixToVector(a, matrix);

				transformedPoints.Add(new Point(a.X + halfWidth, a.Z + halfHeight));
			}

			return transformedPoints;
		}

		/// <summary>
		/// Turns a local offset into a canvas-space direction using the same rotation as the
		/// collision points, e.g. (0,-1) facing forward at Rotation 0.
		/// </summary>
		public Point GetDirection(Point offset)
		{
			Point3 p = new Point3(offset.X, 0, offset.Y);
			Matrix3D matrix = MatrixUtility.CreateRotationY(MatrixUtility.DegToRad(-Rotation));
			p = MatrixUtility.ApplyMatrixToVector(p, matrix);

			return new Point(p.X, p.Z);
		}

		public void RemoveImage(int index)
		{
			 _main.Children.RemoveAt(index);
		}

		public Image AddImage(string image, bool prepend)
		{
			return AddImage(image, prepend, Visibility.Collapsed);
		}

		public Image AddImage(string image, bool prepend, Visibility visible)
		{
			BitmapImage bitmap = new BitmapImage(new Uri(image, UriKind.Relative));

			Image i;
			i = new Image()
			{
				Source = bitmap,
				Stretch = Stretch.None,
				Visibility = visible,
			};

            i.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(image_ImageFailed);
            i.ImageOpened += new EventHandler<RoutedEventArgs>(image_ImageOpened);

			if(!prepend)
			{
				_main.Children.Add(i);
			}
			else
			{
				_main.Children.Insert(0, i);
			}

			return i;
		}

		void image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
		{
			
		}

		public void Delete()
		{
			if(RemoveElement != null)
			{
				RemoveElement(this, new GameVisualEventArgs());
			}
		}

		protected virtual void OnSizeChanged()
		{

		}

		public virtual void UpdateZ()
		{

		}

		public override string ToString()
		{
			return ID;
		}

        public virtual void Dispose()
        {
            _transformedPoints.Clear();
            _main.Children.Clear();
            Frames.Clear();
            CollisionPoints = null;
            this.Children.Clear();
        }

		#endregion

		#region Events

		private void image_ImageOpened(object sender, RoutedEventArgs e)
		{
			Image image = (Image)sender;

			BitmapImage bitmap = (BitmapImage)image.Source;

			// Each frame image that opens resizes the visual, so frames are expected to share one
			// pixel size.
			this.Width = bitmap.PixelWidth;
			this.Height = bitmap.PixelHeight;
			_main.Width = bitmap.PixelWidth;
			_main.Height = bitmap.PixelHeight;

			if(_shadow != null)
			{
				_shadow.Width = bitmap.PixelWidth;
				_shadow.Height = bitmap.PixelHeight;
				_shadow.RenderTransformOrigin = new Point(0.5,0.5);
			}

			_main.RenderTransformOrigin = new Point(0.5,0.5);

			// ScaleTransform centers are in pixels, so this is half a pixel from the top-left; the
			// visible mirroring relies on RenderTransformOrigin instead.
			ScaleTransform.CenterX = 0.5;
			ScaleTransform.CenterY = 0.5;

			OnSizeChanged();

			// Delays showing the visual for one update so it first appears at its loaded size
			// rather than an earlier one.
			_initialHideCounter = 1;
		}

		#endregion
	}
}
