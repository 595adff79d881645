namespace Engine.MathEx { class _D {} }
namespace Engine.Renderer { class _D {} }
namespace Engine.EntitySystem { class _D {} }
namespace Engine.Utils { class _D {} }
namespace Engine.FileSystem { class _D {} }
namespace Engine.PhysicsSystem { class _D {} }
namespace Engine.SoundSystem { class _D {} }
namespace Engine.UISystem { class _D {} }
