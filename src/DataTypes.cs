/*
 * Registers the physics contact groups used by the map system, with their names and their pairwise
 * contact rules, in the single physics world. ContactGroup gives each group a fixed slot number.
 * ContactGroups.Setup turns those slots into settings on PhysicsWorld.Instance, so the physics
 * world must exist before Setup is called.
 */
using System.ComponentModel;
using System.Drawing.Design;
using Engine.Utils;
using Engine.EntitySystem;
using Engine.MathEx;
using Engine.Renderer;
using Engine.PhysicsSystem;
using Engine.MapSystem;

namespace Engine.MapSystem
{
	public enum ContactGroup
	{
		CastAll = 0,
		Collision = 1,
		Dynamic = 2,
		NoContact = 3,
		CastOnlyCollision = 4,
		CastOnlyDynamic = 5,
		CastOnlyContact = 6,
		/// <summary>
		/// Setup gives slots 7 to 14 no name and no contact rule, so they keep whatever the opening
		/// loop gave them.
		/// </summary>
		CustomUserGroup1 = 7,
        CustomUserGroup2 = 8,
        CustomUserGroup3 = 9,
        CustomUserGroup4 = 10,
        CustomUserGroup5 = 11,
        CustomUserGroup6 = 12,
        CustomUserGroup7 = 13,
        CustomUserGroup8 = 14,
	}

	[EditorBrowsable( EditorBrowsableState.Never )]
	public class ContactGroups
	{
		static ContactGroups()
		{
		}

		public static void Setup()
		{
			if( PhysicsWorld.Instance == null )
				Log.Fatal( "ContactGroups: Setup: PhysicsWorld.Instance == null." );

			// Every one of the 32 slots is first passed false, so any slot or pair not configured
			// below keeps that setting.
			for( int n = 0; n < 32; n++ )
				PhysicsWorld.Instance.SetupContactGroup( n, false );

			PhysicsWorld.Instance.SetContactGroupName( (int)ContactGroup.CastAll, "castAll" );
			PhysicsWorld.Instance.SetupContactGroup( (int)ContactGroup.CastAll, true );

			PhysicsWorld.Instance.SetContactGroupName( (int)ContactGroup.Collision, "collision" );

			PhysicsWorld.Instance.SetContactGroupName( (int)ContactGroup.Dynamic, "dynamic" );
			// Dynamic bodies are set to contact each other and collision geometry; every other
			// pairing with Dynamic keeps the opening loop's setting.
			PhysicsWorld.Instance.SetupContactGroups( (int)ContactGroup.Dynamic, (int)ContactGroup.Dynamic, true );
			PhysicsWorld.Instance.SetupContactGroups( (int)ContactGroup.Dynamic, (int)ContactGroup.Collision, true );
			PhysicsWorld.Instance.DefaultDynamicContactGroup = (int)ContactGroup.Dynamic;

			PhysicsWorld.Instance.SetContactGroupName( (int)ContactGroup.NoContact, "noContact" );
			PhysicsWorld.Instance.NoContactGroup = (int)ContactGroup.NoContact;

			PhysicsWorld.Instance.SetContactGroupName( (int)ContactGroup.CastOnlyCollision, "castOnlyCollision" );
			// Each cast-only group is paired with the groups it should hit: CastOnlyCollision with
			// Collision, CastOnlyDynamic with Dynamic, and CastOnlyContact with both.
			PhysicsWorld.Instance.SetupContactGroups( (int)ContactGroup.CastOnlyCollision, (int)ContactGroup.Collision, true );

			PhysicsWorld.Instance.SetContactGroupName( (int)ContactGroup.CastOnlyDynamic, "castOnlyDynamic" );
			PhysicsWorld.Instance.SetupContactGroups( (int)ContactGroup.CastOnlyDynamic, (int)ContactGroup.Dynamic, true );

			PhysicsWorld.Instance.SetContactGroupName( (int)ContactGroup.CastOnlyContact, "castOnlyContact" );
			PhysicsWorld.Instance.SetupContactGroups( (int)ContactGroup.CastOnlyContact, (int)ContactGroup.Collision, true );
			PhysicsWorld.Instance.SetupContactGroups( (int)ContactGroup.CastOnlyContact, (int)ContactGroup.Dynamic, true );
		}
	}
}
