#region Using Directives

using System.ComponentModel;
using System.Drawing.Design;

using Engine;
using Engine.Utils;
using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.MathEx;
using Engine.Renderer;

#endregion

namespace Engine.MapSystem
{
	/// <summary>
	/// Represents an zero-oriented object which need being created.
	/// </summary>
	[TypeConverter( typeof( MapObjectCreateObjectConverter ) )]
	public abstract class MapObjectCreateObject
	{
		/// <summary>
		/// Returns the child block name used for this entry type in saved data.
		/// </summary>
		internal abstract string IsAllowCreateObjectType();
		internal abstract object CreateObject( MapObject owner );

		///////////////////////////////////////////////

		string alias = "";

		int count = 1;

		int group;

		/// <summary>
		/// These defaults match the fallback strings in Load and the comparisons in Save, so an
		/// entry left at defaults saves no attributes.
		/// </summary>
		Vec3 position = new Vec3( 0, 0, 0 );
		Quat rotation = Quat.Identity;
		Vec3 scale = new Vec3( 1, 1, 1 );

		float lifeTime;
		bool attachToOwner;

		/// <summary>
		/// Set only through SetUseOwnerScale; it is not saved, so it starts as true after each
		/// load.
		/// </summary>
		bool ownerScale = true;

		///////////////////////////////////////////////

		/// <summary>
		/// Gets or sets an alias of object.
		/// </summary>
		[Description( "The alias of attached object." )]
		[Category( "General" )]
		public string Alias
		{
			get { return alias; }
			set { alias = value; }
		}

		/// <summary>
		/// Gets or sets the additional position.
		/// </summary>
		[DefaultValue( typeof( Vec3 ), "0 0 0" )]
		[Description( "The additional offset." )]
		[Category( "General" )]
		public Vec3 Position
		{
			get { return position; }
			set { position = value; }
		}

		/// <summary>
		/// Gets or sets the additional rotation.
		/// </summary>
		[Category( "General" )]
		[DefaultValue( typeof( Quat ), "0 0 0" )]
		[Description( "The additional offset." )]
		public Quat Rotation
		{
			get { return rotation; }
			set { rotation = value; }
		}

		/// <summary>
		/// Gets or sets the additional scale.
		/// </summary>
		[Description( "The additional offset." )]
		[DefaultValue( typeof( Vec3 ), "1 1 1" )]
		[Category( "General" )]
		public Vec3 Scale
		{
			get { return scale; }
			set { scale = value; }
		}

		/// <summary>
		/// Gets or sets the amount of created copies.
		/// </summary>
		[Description( "The amount of created copies." )]
		[Category( "General" )]
		[DefaultValue( 1 )]
		public int Count
		{
			get { return count; }
			set { count = value; }
		}

		/// <summary>
		/// Gets or sets the number of group.
		/// </summary>
		/// <remarks>
		/// At creation objects of only one group are created. The group gets out accidentally.
		/// </remarks>
		[Category( "General" )]
		[Description( "The number of group. At creation objects of only one group are created. The group gets out accidentally." )]
		[DefaultValue( 0 )]
		public int Group
		{
			get { return group; }
			set { group = value; }
		}

		/// <summary>
		/// Gets or sets a life time of attached object.
		/// </summary>
		/// <value>
		/// A life time in seconds. The <b>0</b> is infinite.
		/// </value>
		[Category( "General" )]
		[Description( "A life time of object" )]
		[DefaultValue( 0.0f )]
		public float LifeTime
		{
			get { return lifeTime; }
			set { lifeTime = value; }
		}

		/// <summary>
		/// Gets or sets a value whether which indicates it is necessary to attach object to
		/// the owner or to create free.
		/// </summary>
		[Category( "General" )]
		[Description( "A value whether which indicates it is necessary to attach object to the owner or to create free." )]
		[DefaultValue( false )]
		public bool AttachToOwner
		{
			get { return attachToOwner; }
			set { attachToOwner = value; }
		}

		///////////////////////////////////////////////

		internal virtual bool Load( TextBlock block )
		{
			// The alias has no default, so it is read directly.
			alias = block.GetAttribute( "alias" );
			count = int.Parse( block.GetAttribute( "count", "1" ) );
			group = int.Parse( block.GetAttribute( "group", "0" ) );
			position = Vec3.Parse( block.GetAttribute( "position", "0 0 0" ) );
			// The fallback is the identity quaternion in x y z w order.
			rotation = Quat.Parse( block.GetAttribute( "rotation", "0 0 0 1" ) );
			scale = Vec3.Parse( block.GetAttribute( "scale", "1 1 1" ) );

			if( block.IsAttributeExist( "attachToOwner" ) )
				attachToOwner = bool.Parse( block.GetAttribute( "attachToOwner" ) );

			if( block.IsAttributeExist( "lifeTime" ) )
				lifeTime = float.Parse( block.GetAttribute( "lifeTime" ) );

			return true;
		}

		internal virtual bool Save( TextBlock block )
		{
			//alias
			if( !string.IsNullOrEmpty( alias ) )
				block.SetAttribute( "alias", alias );

			//count
			if( count != 1 )
				block.SetAttribute( "count", count.ToString() );

			//group
			if( group != 0 )
				block.SetAttribute( "group", group.ToString() );

			//position
			if( position != Vec3.Zero )
				block.SetAttribute( "position", position.ToString() );

			//rotation
			if( rotation != Quat.Identity )
				block.SetAttribute( "rotation", rotation.ToString() );

			//scale
			if( scale != new Vec3( 1, 1, 1 ) )
				block.SetAttribute( "scale", scale.ToString() );

			//attachToObject
			if( attachToOwner )
				block.SetAttribute( "attachToOwner", attachToOwner.ToString() );

			//lifeTime
			if( lifeTime != 0 )
				block.SetAttribute( "lifeTime", lifeTime.ToString() );

			return true;
		}

		///////////////////////////////////////////////

		internal void CalculatePositionRotationScale( MapObject owner, out Vec3 position, out Quat rotation, out Vec3 scale )
		{
			position = owner.Position;
			rotation = owner.Rotation;
			if( ownerScale )
				scale = owner.Scale;
			else
				scale = new Vec3( 1, 1, 1 );

			// The offset is scaled by the owner's scale, as an attached part's offset is, and is
			// then turned by the owner's rotation.
			position += rotation * ( this.position * scale );

			// The owner rotation goes first, so this entry's rotation applies in the owner's local
			// frame.
			rotation *= this.rotation;

			scale *= this.scale;
		}

		/// <summary>
		/// Same calculation as CalculatePositionRotationScale but from the owner's previous-frame
		/// transform.
		/// </summary>
		internal void CalculatePositionRotationScaleOldParameters( MapObject owner, out Vec3 position, out Quat rotation, out Vec3 scale )
		{
			position = owner.OldPosition;
			rotation = owner.OldRotation;
			if( ownerScale )
				scale = owner.OldScale;
			else
				scale = new Vec3( 1, 1, 1 );

			position += rotation * ( this.position * scale );

			rotation *= this.rotation;

			scale *= this.scale;
		}

		internal virtual bool IsAllowCreateObject()
		{
			return true;
		}
		internal void SetUseOwnerScale( bool value ) { ownerScale = value; }

		internal virtual bool ContainsReferenceToObject( object obj )
		{
			return false;
		}

		internal virtual void ChangeReferencesToObject( object obj, object newValue )
		{
		}

		internal virtual void PreloadResources()
		{
		}
	}
}
