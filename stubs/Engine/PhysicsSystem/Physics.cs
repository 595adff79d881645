// Stand-in for the engine's physics engine: keeps bodies, shapes and joints without simulating them,
// and answers ray and volume casts from shape world bounds and the contact-group pair table.
using System;
using System.Collections.Generic;
using System.Drawing.Design;
using Engine.MathEx;
using Engine.Utils;
using Engine.Renderer;

namespace Engine.PhysicsSystem
{
	public struct RayCastResult
	{
		public Shape Shape;
		public Vec3 Position;
		public float Distance;
	}

	public class PhysicsWorld
	{
		static PhysicsWorld instance;
		internal List<Body> bodies = new List<Body>();
		// contactGroups[ a, b ]: shapes of groups a and b touch, and a cast in group a sees group b
		bool[ , ] contactGroups = new bool[ 32, 32 ];

		public class MaterialNameEditor : UITypeEditor
		{
		}

		// The host creates the world; it becomes the instance.
		public PhysicsWorld()
		{
			instance = this;
		}

		public static PhysicsWorld Instance
		{
			get { return instance; }
		}

		public IList<Body> Bodies
		{
			get { return bodies.AsReadOnly(); }
		}

		public int DefaultDynamicContactGroup { get; set; }
		public int NoContactGroup { get; set; }

		// Names only serve the physics engine's debugging.
		public void SetContactGroupName( int group, string name )
		{
		}

		// Switches the group's contacts with every group, itself included.
		public void SetupContactGroup( int group, bool enable )
		{
			for( int n = 0; n < 32; n++ )
				SetupContactGroups( group, n, enable );
		}

		public void SetupContactGroups( int group1, int group2, bool enable )
		{
			contactGroups[ group1, group2 ] = enable;
			contactGroups[ group2, group1 ] = enable;
		}

		public Body CreateBody()
		{
			return new Body( null );
		}

		public FixedJoint CreateFixedJoint( Body body1, Body body2 )
		{
			return new FixedJoint( body1, body2 );
		}

		// Reads a model file of "body" blocks (name, position, rotation, static) holding "shape" blocks
		// (type box/sphere/capsule/mesh, position, rotation, contactGroup, materialName, dimensions,
		// radius, length, meshName, meshScale). Returns null if the file is missing or unreadable.
		public PhysicsModel LoadPhysicsModel( string fileName )
		{
			TextBlock block = TextBlockUtils.LoadFromVirtualFile( fileName );
			if( block == null )
				return null;
			PhysicsModel model = new PhysicsModel( block );
			model.ModelDeclaration = new PhysicsModel( block );
			return model;
		}

		// No mesh geometry is cooked, so nothing is left to free.
		public void DestroyNotUsedMeshGeometries()
		{
		}

		// All hits of the ray segment (origin to origin + direction), nearest first.
		public RayCastResult[] RayCastPiercing( Ray ray, int contactGroup )
		{
			List<RayCastResult> result = new List<RayCastResult>();
			foreach( Body body in bodies )
			{
				foreach( Shape shape in body.Shapes )
				{
					float scale;
					if( contactGroups[ contactGroup, shape.ContactGroup ] &&
						shape.GetGlobalBounds().RayIntersection( ray, out scale ) )
					{
						RayCastResult r = new RayCastResult();
						r.Shape = shape;
						r.Position = ray.GetPointOnRay( scale );
						r.Distance = scale * ray.Direction.Length();
						result.Add( r );
					}
				}
			}
			result.Sort( delegate( RayCastResult a, RayCastResult b ) { return a.Distance.CompareTo( b.Distance ); } );
			return result.ToArray();
		}

		public RayCastResult RayCast( Ray ray, int contactGroup )
		{
			RayCastResult[] results = RayCastPiercing( ray, contactGroup );
			return results.Length != 0 ? results[ 0 ] : new RayCastResult();
		}

		Body[] VolumeCast( Predicate<Bounds> intersects, int contactGroup )
		{
			List<Body> result = new List<Body>();
			foreach( Body body in bodies )
			{
				foreach( Shape shape in body.Shapes )
				{
					if( contactGroups[ contactGroup, shape.ContactGroup ] && intersects( shape.GetGlobalBounds() ) )
					{
						result.Add( body );
						break;
					}
				}
			}
			return result.ToArray();
		}

		public Body[] VolumeCast( Box box, int contactGroup )
		{
			return VolumeCast( delegate( Bounds b ) { return box.IsIntersectsBounds( b ); }, contactGroup );
		}

		public Body[] VolumeCast( Sphere sphere, int contactGroup )
		{
			return VolumeCast( delegate( Bounds b ) { return sphere.IsIntersectsBounds( b ); }, contactGroup );
		}

		public Body[] VolumeCast( Capsule capsule, int contactGroup )
		{
			return VolumeCast( delegate( Bounds b )
			{
				// The distance from the axis point to the bounds is convex along the axis, so a
				// ternary search finds its minimum.
				float lo = 0;
				float hi = 1;
				Vec3 axis = capsule.Point2 - capsule.Point1;
				for( int n = 0; n < 40; n++ )
				{
					float m1 = lo + ( hi - lo ) / 3;
					float m2 = hi - ( hi - lo ) / 3;
					if( b.GetPointDistanceSqr( capsule.Point1 + axis * m1 ) < b.GetPointDistanceSqr( capsule.Point1 + axis * m2 ) )
						hi = m2;
					else
						lo = m1;
				}
				return b.GetPointDistanceSqr( capsule.Point1 + axis * lo ) <= capsule.Radius * capsule.Radius;
			}, contactGroup );
		}
	}

	public class PhysicsModel : IDisposable
	{
		Body[] bodies = new Body[ 0 ];

		public PhysicsModel()
		{
		}

		internal PhysicsModel( TextBlock block )
		{
			foreach( TextBlock bodyBlock in block.Children )
			{
				Body body = CreateBody();
				body.Name = bodyBlock.GetAttribute( "name" );
				body.Position = Vec3.Parse( bodyBlock.GetAttribute( "position", "0 0 0" ) );
				body.Rotation = Quat.Parse( bodyBlock.GetAttribute( "rotation", "0 0 0 1" ) );
				body.Static = bool.Parse( bodyBlock.GetAttribute( "static", "False" ) );
				foreach( TextBlock b in bodyBlock.Children )
				{
					Shape shape;
					switch( b.GetAttribute( "type" ) )
					{
					case "box":
						BoxShape box = body.CreateBoxShape();
						box.Dimensions = Vec3.Parse( b.GetAttribute( "dimensions", "1 1 1" ) );
						shape = box;
						break;
					case "sphere":
						SphereShape sphere = body.CreateSphereShape();
						sphere.Radius = float.Parse( b.GetAttribute( "radius", "0.5" ) );
						shape = sphere;
						break;
					case "capsule":
						CapsuleShape capsule = body.CreateCapsuleShape();
						capsule.Radius = float.Parse( b.GetAttribute( "radius", "0.5" ) );
						capsule.Length = float.Parse( b.GetAttribute( "length", "1" ) );
						shape = capsule;
						break;
					case "mesh":
						MeshShape mesh = body.CreateMeshShape();
						mesh.MeshName = b.GetAttribute( "meshName" );
						mesh.MeshScale = Vec3.Parse( b.GetAttribute( "meshScale", "1 1 1" ) );
						shape = mesh;
						break;
					default:
						Log.Fatal( "PhysicsModel: Unknown shape type \"{0}\".", b.GetAttribute( "type" ) );
						return;
					}
					shape.Position = Vec3.Parse( b.GetAttribute( "position", "0 0 0" ) );
					shape.Rotation = Quat.Parse( b.GetAttribute( "rotation", "0 0 0 1" ) );
					shape.ContactGroup = int.Parse( b.GetAttribute( "contactGroup", "0" ) );
					shape.MaterialName = b.GetAttribute( "materialName", "Default" );
				}
			}
		}

		public Body[] Bodies
		{
			get { return bodies; }
		}

		public Joint[] Joints
		{
			get { return new Joint[ 0 ]; }
		}

		public Motor[] Motors
		{
			get { return new Motor[ 0 ]; }
		}

		// The model as read from its file, in model space; null for a model built in code.
		public PhysicsModel ModelDeclaration { get; internal set; }

		// The owner of every body; a body without its own user data gives this back.
		public object _ChildrenInternalUserData { get; set; }

		public Body CreateBody()
		{
			Body body = new Body( this );
			Array.Resize( ref bodies, bodies.Length + 1 );
			bodies[ bodies.Length - 1 ] = body;
			return body;
		}

		public Body GetBody( string name )
		{
			return Array.Find( bodies, delegate( Body b ) { return b.Name == name; } );
		}

		// Places every body at the declared pose transformed by the given one.
		public void ResetTransformFromModelDeclaration( ref Vec3 position, ref Quat rotation )
		{
			for( int n = 0; n < bodies.Length; n++ )
			{
				Body declared = ModelDeclaration.Bodies[ n ];
				bodies[ n ].Position = position + rotation * declared.Position;
				bodies[ n ].Rotation = rotation * declared.Rotation;
			}
		}

		// The union of the bodies' positions and shapes' world bounds.
		public void GetGlobalBounds( ref Bounds bounds )
		{
			bounds = Bounds.Cleared;
			foreach( Body body in bodies )
			{
				bounds.Add( body.Position );
				foreach( Shape shape in body.Shapes )
					bounds.Add( shape.GetGlobalBounds() );
			}
		}

		// A saved world keeps each body's pose and sleep state, in body order.
		public void SaveWorldSerialization( TextBlock block )
		{
			TextBlock modelBlock = block.AddChild( "physicsModel" );
			foreach( Body body in bodies )
			{
				TextBlock bodyBlock = modelBlock.AddChild( "body" );
				bodyBlock.SetAttribute( "position", body.Position.ToString() );
				bodyBlock.SetAttribute( "rotation", body.Rotation.ToString() );
				bodyBlock.SetAttribute( "sleeping", body.Sleeping.ToString() );
			}
		}

		public void LoadWorldSerialization( TextBlock block )
		{
			TextBlock modelBlock = block.FindChild( "physicsModel" );
			if( modelBlock == null )
				return;
			for( int n = 0; n < bodies.Length && n < modelBlock.Children.Count; n++ )
			{
				TextBlock bodyBlock = modelBlock.Children[ n ];
				bodies[ n ].Position = Vec3.Parse( bodyBlock.GetAttribute( "position" ) );
				bodies[ n ].Rotation = Quat.Parse( bodyBlock.GetAttribute( "rotation" ) );
				bodies[ n ].Sleeping = bool.Parse( bodyBlock.GetAttribute( "sleeping" ) );
			}
		}

		public void PushToWorld()
		{
			foreach( Body body in bodies )
				body.PushedToWorld = true;
		}

		public void PopFromWorld()
		{
			foreach( Body body in bodies )
				body.PushedToWorld = false;
		}

		public void Dispose()
		{
			foreach( Body body in bodies )
				body.Dispose();
		}
	}

	public class Body : IDisposable
	{
		PhysicsModel model;
		Vec3 position;
		Quat rotation = Quat.Identity;
		Vec3 oldPosition;
		Quat oldRotation = Quat.Identity;
		object internalUserData;
		List<Shape> shapes = new List<Shape>();
		bool pushedToWorld;

		// Set by a simulation step; the stand-in never simulates.
		public bool _TransformHasChangedByLibrary;

		internal Body( PhysicsModel model )
		{
			this.model = model;
		}

		public string Name { get; set; }
		public bool Static { get; set; }
		public bool Sleeping { get; set; }

		// Without a simulation step a body set by code jumps there, so its old pose follows.
		public Vec3 Position
		{
			get { return position; }
			set { position = value; oldPosition = value; }
		}

		public Quat Rotation
		{
			get { return rotation; }
			set { rotation = value; oldRotation = value; }
		}

		public Vec3 OldPosition
		{
			get { return oldPosition; }
		}

		public Quat OldRotation
		{
			get { return oldRotation; }
		}

		public object _InternalUserData
		{
			get { return internalUserData ?? ( model != null ? model._ChildrenInternalUserData : null ); }
			set { internalUserData = value; }
		}

		public Shape[] Shapes
		{
			get { return shapes.ToArray(); }
		}

		public bool PushedToWorld
		{
			get { return pushedToWorld; }
			set
			{
				if( pushedToWorld == value )
					return;
				pushedToWorld = value;
				if( value )
					PhysicsWorld.Instance.bodies.Add( this );
				else
					PhysicsWorld.Instance.bodies.Remove( this );
			}
		}

		T AddShape<T>( T shape ) where T : Shape
		{
			shape.Body = this;
			shapes.Add( shape );
			return shape;
		}

		public BoxShape CreateBoxShape()
		{
			return AddShape( new BoxShape() );
		}

		public SphereShape CreateSphereShape()
		{
			return AddShape( new SphereShape() );
		}

		public CapsuleShape CreateCapsuleShape()
		{
			return AddShape( new CapsuleShape() );
		}

		public MeshShape CreateMeshShape()
		{
			return AddShape( new MeshShape() );
		}

		public void GetInterpolatedTransform( float coefficient, out Vec3 pos, out Quat rot )
		{
			pos = oldPosition * ( 1.0f - coefficient ) + position * coefficient;
			rot = Quat.Slerp( oldRotation, rotation, coefficient );
		}

		public bool IsContainsPoint( Vec3 point )
		{
			foreach( Shape shape in shapes )
			{
				Vec3 local = ( rotation * shape.Rotation ).GetInverse() * ( point - ( position + rotation * shape.Position ) );
				if( shape.IsContainsLocalPoint( local ) )
					return true;
			}
			return false;
		}

		// Distance from the point to the nearest shape's world bounds (0 inside).
		public float GetPointDistance( Vec3 point )
		{
			if( shapes.Count == 0 )
				return ( point - position ).Length();
			float min = float.MaxValue;
			foreach( Shape shape in shapes )
				min = Math.Min( min, shape.GetGlobalBounds().GetPointDistance( point ) );
			return min;
		}

		// Nothing is drawn by the stand-in.
		public void DebugRender( DebugGeometry debugGeometry, float interpolation, float alpha, bool solid )
		{
		}

		public void Dispose()
		{
			PushedToWorld = false;
		}
	}

	public abstract class Shape
	{
		public Body Body { get; internal set; }
		public int ContactGroup { get; set; }
		public Vec3 Position { get; set; }
		public Quat Rotation { get; set; } = Quat.Identity;
		public string MaterialName { get; set; } = "Default";

		// Bounds in the shape's own frame.
		protected abstract Bounds GetLocalBounds();

		internal virtual bool IsContainsLocalPoint( Vec3 point )
		{
			return GetLocalBounds().IsContainsPoint( point );
		}

		// World bounds of the shape's local bounds placed by the shape and body transforms.
		public Bounds GetGlobalBounds()
		{
			Vec3 pos = Body.Position + Body.Rotation * Position;
			Quat rot = Body.Rotation * Rotation;
			Bounds local = GetLocalBounds();
			Bounds result = Bounds.Cleared;
			for( int n = 0; n < 8; n++ )
			{
				Vec3 corner = new Vec3( ( n & 1 ) != 0 ? local.Maximum.X : local.Minimum.X,
					( n & 2 ) != 0 ? local.Maximum.Y : local.Minimum.Y, ( n & 4 ) != 0 ? local.Maximum.Z : local.Minimum.Z );
				result.Add( pos + rot * corner );
			}
			return result;
		}
	}

	public class BoxShape : Shape
	{
		public Vec3 Dimensions { get; set; } = new Vec3( 1, 1, 1 );

		protected override Bounds GetLocalBounds()
		{
			return new Bounds( Dimensions * -.5f, Dimensions * .5f );
		}
	}

	public class SphereShape : Shape
	{
		public float Radius { get; set; } = .5f;

		protected override Bounds GetLocalBounds()
		{
			return new Bounds( new Vec3( -Radius, -Radius, -Radius ), new Vec3( Radius, Radius, Radius ) );
		}

		internal override bool IsContainsLocalPoint( Vec3 point )
		{
			return point.LengthSqr() <= Radius * Radius;
		}
	}

	// The axis runs along local Z; Length is between the cap centres.
	public class CapsuleShape : Shape
	{
		public float Radius { get; set; } = .5f;
		public float Length { get; set; } = 1;

		protected override Bounds GetLocalBounds()
		{
			float z = Length * .5f + Radius;
			return new Bounds( new Vec3( -Radius, -Radius, -z ), new Vec3( Radius, Radius, z ) );
		}

		internal override bool IsContainsLocalPoint( Vec3 point )
		{
			float z = Math.Max( -Length * .5f, Math.Min( Length * .5f, point.Z ) );
			return ( point - new Vec3( 0, 0, z ) ).LengthSqr() <= Radius * Radius;
		}
	}

	// Takes its extent from the bounds of the mesh of that name.
	public class MeshShape : Shape
	{
		public string MeshName { get; set; }
		public Vec3 MeshScale { get; set; } = new Vec3( 1, 1, 1 );

		protected override Bounds GetLocalBounds()
		{
			Mesh mesh = string.IsNullOrEmpty( MeshName ) ? null : MeshManager.Instance.Load( MeshName );
			if( mesh == null )
				return new Bounds( Vec3.Zero );
			Bounds b = new Bounds( mesh.Bounds.Minimum * MeshScale );
			b.Add( mesh.Bounds.Maximum * MeshScale );
			return b;
		}

		// The stand-in keeps no triangles.
		public bool GetData( out Vec3[] vertices, out int[] indices )
		{
			vertices = null;
			indices = null;
			return false;
		}
	}

	public class Joint : IDisposable
	{
		internal Joint( Body body1, Body body2 )
		{
			Body1 = body1;
			Body2 = body2;
		}

		public Body Body1 { get; private set; }
		public Body Body2 { get; private set; }
		public bool PushedToWorld { get; set; }

		public void DebugRender( DebugGeometry debugGeometry, float interpolation, float alpha, bool solid )
		{
		}

		public void Dispose()
		{
			PushedToWorld = false;
		}
	}

	public class FixedJoint : Joint
	{
		internal FixedJoint( Body body1, Body body2 )
			: base( body1, body2 )
		{
		}
	}

	public class Motor
	{
	}
}
