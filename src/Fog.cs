using System;
using System.ComponentModel;

using Engine.EntitySystem;
using Engine.FileSystem;
using Engine.MathEx;
using Engine.Renderer;
using Engine.Utils;

namespace Engine.MapSystem
{
	/// <summary>
	/// This class represents a map fog object.
	/// </summary>
	public class Fog : MapGeneralObject
	{
		/// <summary>
		/// Holds the most recently constructed fog; the constructor overwrites it and OnDestroy
		/// clears it only when it still points at the object being destroyed.
		/// </summary>
		static Fog instance;

		[TypeField]
		FogType _type = null; public new FogType Type { get { return _type; } }

		//properties serialize

		/// <summary>Gets or sets mode for fog.</summary>
		[DefaultValue( FogMode.Exp )]
		[Description( "The mode of fog.")]
		public FogMode Mode
		{
			get { return modeValue; }
			set { modeValue = value; }
		}
		[FieldSerialize( "mode" )]
		[DefaultValue( FogMode.Exp )]
		FogMode modeValue = FogMode.Exp;

		/// <summary>Gets or sets fog color.</summary>
		[DefaultValue( typeof( ColorValue ), "255 255 255" )]
		[Description( "The color of the fog. Either set this to the same as your viewport background color, or to blend in with a skydome or skybox." )]
		[ColorValueNoAlphaChannel]
		public ColorValue Color
		{
			get { return colorValue; }
			set { colorValue = value; }
		}
		/// <summary>
		/// The serialized default is written as "1 1 1" while the property default is "255 255
		/// 255"; both describe the white color this field starts with.
		/// </summary>
		[FieldSerialize( "color" )]
		[DefaultValue( typeof( ColorValue ), "1 1 1" )]
		ColorValue colorValue = new ColorValue( 1, 1, 1 );

		/// <summary>
		/// Gets or sets the density of the fog in Exp or Exp2 mode, as a value between 0 and 1. The default is 0.003.
		///</summary>
		[DefaultValue( 0.003f )]
		[Description( "The density of the fog in Exp or Exp2 mode, as a value between 0 and 1. The default is 0.003." )]
		public float ExpDensity
		{
			get { return expDensityValue; }
			set { expDensityValue = value; }
		}
		[FieldSerialize( "expDensity" )]
		[DefaultValue( 0.003f )]
		float expDensityValue = 0.003f;

		/// <summary>
		/// Gets or sets the distance in world units at which linear fog starts to encroach.
		///</summary>
		/// <remarks>Only applicable if mode is Linear.</remarks>
		[DefaultValue( 0.0f )]
		[Description( "The distance in world units at which linear fog starts to encroach. Only applicable if mode is Linear." )]
		public float LinearStart
		{
			get { return linearStartValue; }
			set { linearStartValue = value; }
		}
		[FieldSerialize( "linearStart" )]
		[DefaultValue( 0.0f )]
		float linearStartValue = 0.0f;

		/// <summary>
		/// Gets or sets the distance in world units at which linear fog becomes completely opaque.
		///</summary>
		/// <remarks>Only applicable if mode is Linear.</remarks>
		[DefaultValue( 200.0f )]
		[Description( "The distance in world units at which linear fog becomes completely opaque. Only applicable if mode is Linear." )]
		public float LinearEnd
		{
			get { return linearEndValue; }
			set { linearEndValue = value; }
		}
		[FieldSerialize( "linearEnd" )]
		[DefaultValue( 200.0f )]
		float linearEndValue = 200.0f;

		/////////////////////////////////////////

		public Fog()
		{
			// Set in the constructor, so a newly constructed fog replaces any existing instance
			// before it is post-created.
			instance = this;
		}

		protected override void OnPostCreate( bool loaded )
		{
			// Claims the slot only when it is empty, for example after an earlier fog was
			// destroyed.
			if( instance == null )
				instance = this;
			base.OnPostCreate( loaded );
		}

		protected override void OnDestroy()
		{
			// The base destroy runs first, so Instance still returns this object while it is being
			// torn down.
			base.OnDestroy();

			// Another fog constructed later may have taken the slot; it is left in place.
			if( instance == this )
				instance = null;
		}

		public static Fog Instance
		{
			get { return instance; }
		}
	}
}
