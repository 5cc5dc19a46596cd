// Stand-in for the host's Open API (Tekla Structures is a CAD system that these machines lack and
// that is not rebuilt): identifiers and 3D geometry, with only the members the plug-in calls.
namespace Tekla.Structures
{
    public class Identifier
    {
        public int ID;

        public Identifier() { }
        public Identifier(int id) { ID = id; }
    }
}

namespace Tekla.Structures.Geometry3d
{
    public class Point
    {
        public double X, Y, Z;

        public Point() { }
        public Point(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public class Vector : Point
    {
    }

    public class CoordinateSystem
    {
        // Global axes until the payload says otherwise.
        public Point Origin = new Point();
        public Vector AxisX = new Vector { X = 1 };
        public Vector AxisY = new Vector { Y = 1 };
    }
}
