// Stand-in for the engine's renderer scene graph: keeps objects with their bounds and answers queries by a linear scan.
using System;
using System.Collections.Generic;
using Engine.MathEx;

namespace Engine.Renderer
{
	// Bits from 8 up are the map's filter groups.
	[Flags]
	public enum _SceneObjectGroups
	{
		SceneNode = 1,
		StaticMeshObject = 2,
		MapObject = 4,
	}

	public enum SceneGraphTypes { Octree }

	public class _SceneObjectData
	{
		public _SceneObjectGroups Groups;
		internal Bounds bounds;
		internal bool added;

		public _SceneObjectData( _SceneObjectGroups groups )
		{
			Groups = groups;
		}
	}

	public interface _ISceneObject
	{
		_SceneObjectData _SceneData { get; }
	}

	public class _SceneGraph
	{
		List<_ISceneObject> objects = new List<_ISceneObject>();

		public delegate void GetObjectsDelegate( _ISceneObject sceneObject );
		// Returns false to stop the query.
		public delegate bool GetObjectsRayDelegate( _ISceneObject sceneObject, float scale );

		public static bool DynamicTree { get; set; }

		public void AddObject( _ISceneObject obj, Bounds bounds )
		{
			if( !obj._SceneData.added )
				objects.Add( obj );
			obj._SceneData.added = true;
			obj._SceneData.bounds = bounds;
		}

		public void RemoveObject( _ISceneObject obj )
		{
			if( obj._SceneData.added )
				objects.Remove( obj );
			obj._SceneData.added = false;
		}

		public void UpdateObject( _ISceneObject obj, Bounds bounds )
		{
			obj._SceneData.bounds = bounds;
		}

		/// <summary>
		/// This stub keeps objects in a flat list, so there is nothing to rebuild. The engine's
		/// octree graph rebuilds its tree here.
		/// </summary>
		public void RebuildTree()
		{
		}

		public Bounds GetTotalObjectsBounds()
		{
			Bounds result = Bounds.Cleared;
			foreach( _ISceneObject obj in objects )
				result.Add( obj._SceneData.bounds );
			return result;
		}

		public void RenderDebugInfo( Camera camera )
		{
		}

		// The callback may add or remove objects, so a copy is scanned.
		void Scan( _SceneObjectGroups groups, Predicate<Bounds> test, GetObjectsDelegate callback )
		{
			foreach( _ISceneObject obj in objects.ToArray() )
			{
				if( ( obj._SceneData.Groups & groups ) != 0 && test( obj._SceneData.bounds ) )
					callback( obj );
			}
		}

		public void GetObjects( ref Bounds bounds, _SceneObjectGroups groups, GetObjectsDelegate callback )
		{
			Bounds b = bounds;
			Scan( groups, delegate( Bounds o ) { return b.IsIntersectsBounds( o ); }, callback );
		}

		public void GetObjects( ref Sphere sphere, _SceneObjectGroups groups, GetObjectsDelegate callback )
		{
			Sphere s = sphere;
			Scan( groups, delegate( Bounds o ) { return s.IsIntersectsBounds( o ); }, callback );
		}

		public void GetObjects( ref Box box, _SceneObjectGroups groups, GetObjectsDelegate callback )
		{
			Box b = box;
			Scan( groups, delegate( Bounds o ) { return b.IsIntersectsBounds( o ); }, callback );
		}

		public void GetObjects( ref Frustum frustum, bool accurateCheck, _SceneObjectGroups groups,
			GetObjectsDelegate callback )
		{
			Frustum f = frustum;
			Scan( groups, delegate( Bounds o ) { return f.IsIntersectsBounds( o ); }, callback );
		}

		// The planes bound a volume with their positive sides outside, as the frustum's do.
		public void GetObjects( Plane[] clipPlanes, _SceneObjectGroups groups, GetObjectsDelegate callback )
		{
			Scan( groups, delegate( Bounds o )
			{
				foreach( Plane plane in clipPlanes )
					if( o.GetPlaneSide( plane ) == Plane.Side.Positive )
						return false;
				return true;
			}, callback );
		}

		// Hits are reported nearest first (scale along the ray, 0..1). Returns true when anything was hit.
		public bool GetObjects( ref Ray ray, _SceneObjectGroups groups, GetObjectsRayDelegate callback )
		{
			List<KeyValuePair<float, _ISceneObject>> hits = new List<KeyValuePair<float, _ISceneObject>>();
			foreach( _ISceneObject obj in objects )
			{
				float scale;
				if( ( obj._SceneData.Groups & groups ) != 0 && obj._SceneData.bounds.RayIntersection( ray, out scale ) )
					hits.Add( new KeyValuePair<float, _ISceneObject>( scale, obj ) );
			}
			hits.Sort( delegate( KeyValuePair<float, _ISceneObject> a, KeyValuePair<float, _ISceneObject> b )
				{ return a.Key.CompareTo( b.Key ); } );
			foreach( KeyValuePair<float, _ISceneObject> hit in hits )
			{
				if( !callback( hit.Value, hit.Key ) )
					break;
			}
			return hits.Count != 0;
		}
	}
}
