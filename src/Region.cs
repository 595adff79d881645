/*
 * Tracks which map objects lie inside a box, sphere or capsule volume and raises ObjectIn and
 * ObjectOut as that set changes from tick to tick. Under the two body filters it builds a static
 * physics body in the region's shape and volume-casts the physics world each tick. Under
 * Filters.All it queries the map by bounds and tests each object's bounds or position against the
 * shape by hand. Control fills newObjectsInRegion, then OnTick compares it with objectsInRegion,
 * adding relationships to new members and removing them from departed ones. Membership is written
 * as a UIN list only in maximal serialization mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using Engine.MathEx;
using Engine.Renderer;
using Engine.PhysicsSystem;
using Engine.Utils;
using Engine.EntitySystem;

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents the abstract region in the field.
	/// </summary>
	public class Region : MapObject
	{
		/// <summary>
		/// Changing this through ShapeType after post-creation rebuilds the physics body, and
		/// Control and OnRender read it to choose the shape they test and draw.
		/// </summary>
		[FieldSerialize( "shapeType" )]
		ShapeTypes shapeType = ShapeTypes.Box;

		[FieldSerialize( "filter" )]
		Filters filter = Filters.OnlyDynamicBodies;
		/// <summary>
		/// Not field-serialized: OnSave writes it by hand and OnLoad reads it back, also taking
		/// "PhysicsBounds" as Bounds.
		/// </summary>
		CheckTypes checkType = CheckTypes.Bounds;

		[TypeField]
		RegionType __type = null;

		//used for Tick
		Set<MapObject> objectsInRegion = new Set<MapObject>();
		/// <summary>
		/// objectsInRegion is the membership as of the last completed tick; newObjectsInRegion is
		/// rebuilt by Control during each tick, compared with it in OnTick, then cleared.
		/// </summary>
		Set<MapObject> newObjectsInRegion = new Set<MapObject>();

		public Region()
		{
		}

		public new RegionType Type
		{
			get { return __type; }
		}

		/// <summary>
		/// Gets or sets type of collision shape of the region.
		/// </summary>
		[DefaultValue( ShapeTypes.Box )]
		[Description( "The shape type of a region." )]
		public ShapeTypes ShapeType
		{
			get { return shapeType; }
			set
			{
				// An unchanged value returns early so the body is not rebuilt; before
				// post-creation, OnPostCreate builds it instead.
				if( shapeType == value )
					return;
				shapeType = value;
				if( IsPostCreated )
					UpdatePhysicsModel();
			}
		}

		[DefaultValue( Filters.OnlyDynamicBodies )]
		[Description( "The filter of check of crossing." )]
		public Filters Filter
		{
			get { return filter; }
			set
			{
				if( filter == value )
					return;
				filter = value;
				if( IsPostCreated )
					UpdatePhysicsModel();
			}
		}

		[DefaultValue( CheckTypes.Bounds )]
		[Description( "The technique of check of crossing." )]
		public CheckTypes CheckType
		{
			get { return checkType; }
			// No rebuild here, because checkType only changes the per-object test made in Control,
			// not the physics body.
			set { checkType = value; }
		}

		/// <summary>
		/// Gets all objects inside the region.
		/// </summary>
		[Browsable( false )]
		public System.Collections.Generic.ICollection<MapObject> ObjectsInRegion
		{
			get { return objectsInRegion.AsReadOnly(); }
		}

		protected override bool OnLoad( TextBlock block )
		{
			if( !base.OnLoad( block ) )
				return false;

			if( block.IsAttributeExist( "checkType" ) )
			{
				string value = block.GetAttribute( "checkType" );
				// Any other value leaves checkType as it was, which is Bounds unless set earlier.
				if( value == "PhysicsBounds" || value == "Bounds" )
					checkType = CheckTypes.Bounds;
				else if( value == "Center" )
					checkType = CheckTypes.Center;
			}

			if( block.IsAttributeExist( "objectsInRegion" ) )
			{
				// Reads the space-separated list OnSave writes, such as "12 40 7". uint.Parse
				// throws on a non-numeric entry, and entities that are not MapObjects are skipped.
				// Restored members raise no ObjectIn, and the next tick raises none for those
				// still inside.
				string[] uins = block.GetAttribute( "objectsInRegion" ).Split( new char[] { ' ' },
					StringSplitOptions.RemoveEmptyEntries );
				foreach( string uin in uins )
				{
					Entity entity = Entities.Instance.GetLoadingEntityBySerializedUIN( uint.Parse( uin ) );
					MapObject obj = entity as MapObject;
					if( obj != null )
						objectsInRegion.Add( obj );
				}
			}

			return true;
		}

		protected override void OnSave( TextBlock block )
		{
			base.OnSave( block );

			block.SetAttribute( "checkType", checkType.ToString() );

			// Membership is saved only in maximal mode; otherwise it is rebuilt on the first tick
			// after load.
			if( EntitySystemWorld.Instance.SerializationMode == SerializationModes.Maximal )
			{
				//save ObjectsInRegion
				if( objectsInRegion.Count != 0 )
				{
					StringBuilder text = new StringBuilder();
					foreach( MapObject obj in objectsInRegion )
					{
						// A separator goes before every entry but the first, giving "12 40 7" and
						// not " 12 40 7".
						if( text.Length != 0 )
							text.Append( " " );
						text.Append( obj.UIN.ToString() );
					}
					block.SetAttribute( "objectsInRegion", text.ToString() );
				}
			}
		}

		protected override void OnPostCreate( bool loaded )
		{
			base.OnPostCreate( loaded );

			// The body is built before the timer is added, so the first tick's Control already
			// finds PhysicsModel.
			UpdatePhysicsModel();
			AddTimer();
		}

		protected override void OnTick()
		{
			base.OnTick();

			// Fills newObjectsInRegion with the objects found inside the region on this tick.
			Control();

			//search for out of area objects
			bool removed;
			// Removing from a set while foreach enumerates it would invalidate the enumerator, so
			// each removal breaks out and the scan starts over. The loop ends after one full pass
			// that removes nothing.
			do
			{
				removed = false;
				foreach( MapObject obj in objectsInRegion )
				{
					if( !newObjectsInRegion.Contains( obj ) )
					{
						objectsInRegion.Remove( obj );
						RemoveRelationship( obj );

						// Raised after the removal, so handlers already see the object missing
						// from ObjectsInRegion.
						OnObjectOut( obj );

						//start again because the collection was modified
						removed = true;
						break;
					}
				}
			}
			while( removed );

			//search for in area objects
			foreach( MapObject obj in newObjectsInRegion )
			{
				if( !objectsInRegion.Contains( obj ) )
				{
					objectsInRegion.Add( obj );
					// The relationship lets OnRelatedEntityDelete drop the object at once if it is
					// deleted while it is still a member.
					AddRelationship( obj );

					OnObjectIn( obj );
				}
			}

			//clear new objects in area list
			newObjectsInRegion.Clear();
		}

		protected override void OnRelatedEntityDelete( Entity entity )
		{
			base.OnRelatedEntityDelete( entity );

			MapObject obj = entity as MapObject;
			if( obj != null )
			{
				// Remove returns false for non-members, so ObjectOut fires only for tracked
				// objects. Because the object is gone from the set, OnTick will not raise
				// ObjectOut for it again.
				if( objectsInRegion.Remove( obj ) )
					OnObjectOut( obj );
			}
		}

		/// <summary>
		/// In OnObjectIn and OnObjectOut the first argument is always the region itself.
		/// </summary>
		public delegate void ObjectInOutDelegate( Entity entity, MapObject obj );

		[LogicSystemBrowsable( true )]
		public event ObjectInOutDelegate ObjectIn;

		[LogicSystemBrowsable( true )]
		public event ObjectInOutDelegate ObjectOut;

		/// <summary>
		/// An override that does not call the base method stops the ObjectIn event from being
		/// raised.
		/// </summary>
		protected virtual void OnObjectIn( MapObject obj )
		{
			if( ObjectIn != null )
				ObjectIn( this, obj );
		}

		protected virtual void OnObjectOut( MapObject obj )
		{
			if( ObjectOut != null )
				ObjectOut( this, obj );
		}

		protected override void OnSetTransform( ref Vec3 pos, ref Quat rot, ref Vec3 scl )
		{
			base.OnSetTransform( ref pos, ref rot, ref scl );

			// The body's position, rotation and shape size are copied from Position, Rotation and
			// Scale when it is built, so every transform change rebuilds the body.
			UpdatePhysicsModel();
		}

		/// <summary>
		/// The capsule's axis is the scale axis that is strictly largest. The radius is half the
		/// larger of the other two, and the length is that axis minus both end caps. For example,
		/// scale (2,2,6) gives radius 1 and length 6-2=4 along Z, which spans 6 in total.
		/// </summary>
		void GetCapsuleInfo( out float radius, out float length, out Quat rotation )
		{
			if( Scale.Z > Math.Max( Scale.X, Scale.Y ) )
			{
				//z
				radius = Math.Max( Scale.X, Scale.Y ) / 2;
				length = Scale.Z - radius * 2;
				rotation = Quat.Identity;
			}
			else if( Scale.X > Math.Max( Scale.Y, Scale.Z ) )
			{
				//x
				radius = Math.Max( Scale.Y, Scale.Z ) / 2;
				length = Scale.X - radius * 2;
				//45 degrees in radians
				float rot = 0.7853982f;
				// Using a 45 degree half-angle gives a 90 degree turn about Y, which lays the
				// capsule's Z axis along X.
				rotation = new Quat( new Vec3( 0, MathFunctions.Sin16( rot ), 0 ), MathFunctions.Cos16( rot ) );
			}
			else if( Scale.Y > Math.Max( Scale.X, Scale.Z ) )
			{
				//y
				radius = Math.Max( Scale.X, Scale.Z ) / 2;
				length = Scale.Y - radius * 2;
				//45 degrees in radians
				float rot = 0.7853982f;
				// This is a 90 degree turn about X, which lays the capsule's Z axis along Y.
				rotation = new Quat( new Vec3( MathFunctions.Sin16( rot ), 0, 0 ), MathFunctions.Cos16( rot ) );
			}
			else
			{
				//sphere
				radius = Scale.X / 2;
				// Reached when no axis is strictly largest, as with (3,3,3) or (4,4,2). For
				// (3,3,3) this gives a sphere-like capsule of radius 1.5 with a tiny nonzero
				// length.
				length = 0.01f;
				rotation = Quat.Identity;
			}
		}

		/// <summary>
		/// The old model is always destroyed first. Filters.All builds no model at all, so
		/// Control's body branch finds nothing to cast and the map-query branch runs instead.
		/// </summary>
		void UpdatePhysicsModel()
		{
			//destroy old model
			DestroyPhysicsModel();

			if( filter == Filters.OnlyDynamicBodies || filter == Filters.OnlyBodies )
			{
				//create body
				CreatePhysicsModel();
				Body body = PhysicsModel.CreateBody();
				body.Static = true;
				body.Position = Position;
				body.Rotation = Rotation;

				//create geometry
				Shape shape;
				switch( shapeType )
				{
				case ShapeTypes.Box:
					{
						BoxShape geom = body.CreateBoxShape();
						shape = geom;
						// Scale gives the full extents of the box, not half-extents.
						geom.Dimensions = Scale;
					}
					break;

				case ShapeTypes.Sphere:
					{
						SphereShape geom = body.CreateSphereShape();
						shape = geom;
						// The radius is half the largest scale, so (2,4,3) gives 2; Control and
						// OnRender use the same formula, so all three agree.
						geom.Radius = Math.Max( Math.Max( Scale.X, Scale.Y ), Scale.Z ) * .5f;
					}
					break;

				case ShapeTypes.Capsule:
					{
						CapsuleShape geom = body.CreateCapsuleShape();
						shape = geom;
						float radius;
						float length;
						Quat rotation;
						GetCapsuleInfo( out radius, out length, out rotation );
						geom.Radius = radius;
						geom.Length = length;
						shape.Rotation = rotation;
					}
					break;

				default:
					// This returns before PushToWorld, so the body is never added to the world.
					Log.Fatal( "Region: Internal error." );
					return;
				}

				//settings for contacts calculation
				shape.ContactGroup = 3;

				// The body is pushed only after its shape is fully set up.
				PhysicsModel.PushToWorld();
			}
		}

		void Control()
		{
			switch( filter )
			{
			case Filters.OnlyDynamicBodies:
			case Filters.OnlyBodies:
				// Bodies[0] is the single body that UpdatePhysicsModel creates; a missing model
				// leaves no objects found this tick.
				if( PhysicsModel != null && PhysicsModel.Bodies.Length != 0 )
				{
					Body bodyRegion = PhysicsModel.Bodies[ 0 ];
					// OnlyDynamicBodies casts with the dynamic-only group; OnlyBodies casts with
					// the contact group.
					ContactGroup mask = filter == Filters.OnlyDynamicBodies ?
						ContactGroup.CastOnlyDynamic : ContactGroup.CastOnlyContact;
					Body[] bodies = null;

					switch( shapeType )
					{
					case ShapeTypes.Box:
						bodies = PhysicsWorld.Instance.VolumeCast( GetBox(), (int)mask );
						break;

					case ShapeTypes.Sphere:
						{
							float radius = Math.Max( Math.Max( Scale.X, Scale.Y ), Scale.Z ) * .5f;
							Sphere shape = new Sphere( Position, radius );
							bodies = PhysicsWorld.Instance.VolumeCast( shape, (int)mask );
						}
						break;

					//capsule
					case ShapeTypes.Capsule:
						{
							Capsule shape = new Capsule();

							float radius;
							float length;
							Quat rotation;
							GetCapsuleInfo( out radius, out length, out rotation );
							// Rotation * rotation turns the capsule's local Z axis into world
							// space; the two points are the end-sphere centres, each half the
							// length from Position.
							Vec3 dif = ( Rotation * rotation ) * new Vec3( 0, 0, length * .5f );
							shape.Point1 = Position + dif;
							shape.Point2 = Position - dif;
							shape.Radius = radius;
							bodies = PhysicsWorld.Instance.VolumeCast( shape, (int)mask );
						}
						break;
					}

					for( int n = 0; n < bodies.Length; n++ )
					{
						Body body = bodies[ n ];

						//skip static bodies
						if( filter == Filters.OnlyDynamicBodies )
						{
							// Static bodies returned by the cast are dropped again here under
							// OnlyDynamicBodies.
							if( body.Static )
								continue;
						}

						// Bodies with no map object are ignored.
						MapObject obj = MapSystemWorld.GetMapObjectByBody( body );
						if( obj != null )
						{
							if( CheckType == CheckTypes.Center )
							{
								// The Center check asks the region's own body whether it contains
								// the object's position.
								if( !bodyRegion.IsContainsPoint( obj.Position ) )
									continue;
							}

							// An object with several bodies inside is added only once.
							if( !newObjectsInRegion.Contains( obj ) )
								newObjectsInRegion.Add( obj );
						}
					}
				}
				break;
			}

			if( filter == Filters.All )
			{
				switch( shapeType )
				{
				case ShapeTypes.Box:
					{
						Box box = GetBox();

						// The axis-aligned bounds of the box only narrow the query; the exact box
						// test runs for each object.
						Map.Instance.GetObjects( box.ToBounds(),
							delegate( MapObject obj )
							{
								// The region's own map bounds overlap its box, so it would
								// otherwise count itself.
								if( obj == this )
									return;

								if( checkType == CheckTypes.Bounds )
								{
									if( !box.IsIntersectsBounds( obj.MapBounds ) )
										return;
								}
								else
								{
									if( !box.IsContainsPoint( obj.Position ) )
										return;
								}

								if( !newObjectsInRegion.Contains( obj ) )
									newObjectsInRegion.Add( obj );
							} );
					}
					break;

				case ShapeTypes.Sphere:
					{
						float radius = Math.Max( Math.Max( Scale.X, Scale.Y ), Scale.Z ) * .5f;
						Sphere sphere = new Sphere( Position, radius );

						//AABB; sphere - AABB intersection
						Map.Instance.GetObjects( sphere.ToBounds(),
							delegate( MapObject obj )
							{
								if( obj == this )
									return;

								if( checkType == CheckTypes.Bounds )
								{
									if( !sphere.IsIntersectsBounds( obj.MapBounds ) )
										return;
								}
								else
								{
									if( !sphere.IsContainsPoint( obj.Position ) )
										return;
								}

								if( !newObjectsInRegion.Contains( obj ) )
									newObjectsInRegion.Add( obj );
							} );
					}
					break;

				case ShapeTypes.Capsule:
					{
						// The capsule is tested as two end spheres plus the cylinder between them.
						Sphere sphere1;
						Sphere sphere2;
						float radius;
						float length;
						Quat rot;
						{
							Quat rotation;
							GetCapsuleInfo( out radius, out length, out rotation );
							rot = Rotation * rotation;
							Vec3 offset = rot * new Vec3( 0, 0, length * .5f );
							sphere1 = new Sphere( Position + offset, radius );
							sphere2 = new Sphere( Position - offset, radius );
						}
						// The union of the end spheres' bounds also covers the cylinder, which
						// lies between them.
						Bounds bounds = sphere1.ToBounds();
						bounds.Add( sphere2.ToBounds() );

						// These buffers are allocated once per tick and reused for each object the
						// query visits.
						Vec3[] points = new Vec3[ 8 ];
						Line[] lines = new Line[ 12 ];
						var rotMat3 = rot.ToMat3();
						// This maps world space into the capsule frame, where the cylinder is
						// x²+y² ≤ radius² with |z| ≤ length/2.
						Mat4 inverseMatrix = new Mat4( rotMat3, Position ).GetInverse();


						Map.Instance.GetObjects( bounds, delegate( MapObject obj )
						{
							if( obj == this )
								return;

							if( checkType == CheckTypes.Bounds )
							{
								bool passed = false;
								// Overlapping either end sphere passes at once, skipping the edge
								// tests.
								if( sphere1.IsIntersectsBounds( obj.MapBounds ) )
									passed = true;
								if( !passed )
								{
									if( sphere2.IsIntersectsBounds( obj.MapBounds ) )
										passed = true;
								}
								if( !passed )
								{
									Box box = new Box( Position, new Vec3( radius, radius, length * .5f ), rotMat3 );

									if( box.IsIntersectsBounds( bounds ) )
									{

										// The object's bounds become an 8-corner box in capsule
										// space, since bounds in world space are not aligned with
										// the capsule.
										Box box3 = new Box( obj.MapBounds );
										box3 *= inverseMatrix;
										box3.ToPoints( ref points );

										// Edges 0–3 ring one face, 4–7 ring the opposite face, and
										// 8–11 join the two faces.
										lines[ 0 ] = new Line( points[ 0 ], points[ 1 ] );
										lines[ 1 ] = new Line( points[ 1 ], points[ 2 ] );
										lines[ 2 ] = new Line( points[ 2 ], points[ 3 ] );
										lines[ 3 ] = new Line( points[ 3 ], points[ 0 ] );
										lines[ 4 ] = new Line( points[ 4 ], points[ 5 ] );
										lines[ 5 ] = new Line( points[ 5 ], points[ 6 ] );
										lines[ 6 ] = new Line( points[ 6 ], points[ 7 ] );
										lines[ 7 ] = new Line( points[ 7 ], points[ 4 ] );
										lines[ 8 ] = new Line( points[ 0 ], points[ 4 ] );
										lines[ 9 ] = new Line( points[ 1 ], points[ 5 ] );
										lines[ 10 ] = new Line( points[ 2 ], points[ 6 ] );
										lines[ 11 ] = new Line( points[ 3 ], points[ 7 ] );

										foreach( Line line in lines )
										{
											// An edge lying wholly above or wholly below the
											// cylinder's slab cannot meet it.
											if( line.Start.Z > length * .5f && line.End.Z > length * .5f )
												continue;
											if( line.Start.Z < -length * .5f && line.End.Z < -length * .5f )
												continue;
											Vec2 start = line.Start.ToVec2();
											Vec2 end = line.End.ToVec2();
											if( start == end )
												continue;
											// An endpoint inside the circle and within the slab
											// lies inside the cylinder.
											if( start.LengthSqr() <= radius * radius )
											{
												if( Math.Abs( line.Start.Z ) <= length * .5f )
												{
													passed = true;
													break;
												}
											}
											if( end.LengthSqr() <= radius * radius )
											{
												if( Math.Abs( line.End.Z ) <= length * .5f )
												{
													passed = true;
													break;
												}
											}

											float enter;
											float out1;
											// clip is the number of crossings with the circle;
											// enter and out1 are positions along the edge, used
											// below to interpolate the 3D crossing points.
											int clip = MathUtils.IntersectCircleLine( Vec2.Zero, radius, start, end, out enter, out out1 );
											if( clip != 0 )
											{
												Vec3 enterPoint = line.Start + ( line.End - line.Start ) * enter;
												Vec3 out1Point = line.Start + ( line.End - line.Start ) * out1;
												// The 0.001 margin lets crossings exactly on the cap
												// planes count as inside.
												if( Math.Abs( enterPoint.Z ) <= length * .5f + 0.001f )
												{
													passed = true;
													break;
												}
												if( clip == 2 )
												{
													if( Math.Abs( out1Point.Z ) <= length * .5f + 0.001f )
													{
														passed = true;
														break;
													}

													// Entering below the slab and leaving above it means
													// the edge crosses the whole cylinder inside the
													// circle.
													if( enterPoint.Z < -( length * .5f + 0.001f ) && out1Point.Z > length * .5f + 0.001f )
													{
														passed = true;
														break;
													}
													if( enterPoint.Z > length * .5f + 0.001f && out1Point.Z < -( length * .5f + 0.001f ) )
													{
														passed = true;
														break;
													}
												}
											}
										}
									}
								}
								if( !passed )
									return;
							}
							else
							{
								bool passed = false;
								if( sphere1.IsContainsPoint( obj.Position ) )
									passed = true;
								if( !passed )
								{
									if( sphere2.IsContainsPoint( obj.Position ) )
										passed = true;
								}
								if( !passed )
								{
									// In the capsule frame the point is inside the cylinder when
									// it is within the radius of the axis and within half the
									// length along it.
									Vec3 result = inverseMatrix * obj.Position;
									if( result.ToVec2().LengthSqr() <= radius * radius && Math.Abs( result.Z ) <= length * .5f + 0.001f )
										passed = true;
								}
								if( !passed )
									return;
							}

							if( !newObjectsInRegion.Contains( obj ) )
								newObjectsInRegion.Add( obj );
						} );
					}
					break;
				}
			}
		}

		protected override void OnCalculateMapBounds( ref Bounds bounds )
		{
			base.OnCalculateMapBounds( ref bounds );

			// In the editor the bounds are a fixed unit cube around Position; otherwise GetBox's
			// bounds are added, whatever the shape.
			if( EntitySystemWorld.Instance.IsEditor() )
				bounds = new Bounds( Position - new Vec3( 0.5f, 0.5f, 0.5f ), Position + new Vec3( 0.5f, 0.5f, 0.5f ) );
			else
				bounds.Add( GetBox().ToBounds() );
		}

		protected internal override void OnRender( Camera camera )
		{
			base.OnRender( camera );

			bool drawGeometry = EngineDebugSettings.DrawRegions ||
				( EntitySystemWorld.Instance.IsEditor() && EditorLayer.Visible );

			// Shapes are not drawn into shadow maps.
			if( drawGeometry && !camera.IsForShadowMapGeneration() )
			{
				camera.DebugGeometry.Color = new ColorValue( 0, 0, 1 );

				switch( shapeType )
				{
				case ShapeTypes.Box:
					{
						Mat4 m = new Mat4( Rotation.ToMat3(), Position );
						// A box of Scale size centred on the origin is placed by rotation, then
						// position.
						Bounds bounds = new Bounds( -Scale * .5f, Scale * .5f );
						Box box = new Box( bounds ) * m;
						camera.DebugGeometry.AddBox( box );
					}
					break;

				case ShapeTypes.Sphere:
					{
						float raidus = Math.Max( Math.Max( Scale.X, Scale.Y ), Scale.Z ) / 2;
						camera.DebugGeometry.AddSphere( new Sphere( Position, raidus ) );
					}
					break;

				case ShapeTypes.Capsule:
					{
						float radius;
						float length;
						Quat rotation;
						GetCapsuleInfo( out radius, out length, out rotation );
						Capsule capsule = new Capsule();
						Vec3 offset = Rotation * rotation * new Vec3( 0, 0, length * .5f );
						// The endpoints are swapped compared with Control, but they lie symmetric
						// about Position, so the capsule is the same.
						capsule.Point1 = Position - offset;
						capsule.Point2 = Position + offset;
						capsule.Radius = radius;
						camera.DebugGeometry.AddCapsule( capsule, 16 );
					}
					break;

				default:
					Log.Fatal( "Region: Internal error." );
					break;
				}


				camera.DebugGeometry.Color = new ColorValue( 0, 0, 1 );

				//debug draw
				foreach( MapObject obj in ObjectsInRegion )
					camera.DebugGeometry.AddSphere( new Sphere( obj.Position, 1 ) );
			}
		}

		public enum ShapeTypes
		{
			Box,
			Sphere,
			Capsule,
		}

		public enum Filters
		{
			OnlyDynamicBodies,
			OnlyBodies,
			/// <summary>
			/// This option goes through map queries, so it also finds objects that have no physics
			/// bodies.
			/// </summary>
			All,//All(bodies and etc)
		}

		public enum CheckTypes
		{
			/// <summary>
			/// Checks for intersection with the bounds of the map object.
			/// </summary>
			Bounds,
			/// <summary>
			/// Checks only for position inside of the region.
			/// </summary>
			Center,
		}
	}
}
