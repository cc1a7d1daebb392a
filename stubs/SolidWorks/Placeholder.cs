namespace SolidWorks.Interop.sldworks { class Placeholder {} }
namespace SolidWorks.Interop.swconst { class Placeholder {} }
namespace SolidWorks.Interop.swpublished { class Placeholder {} }
