// Stand-in for the host's parts (Tekla Structures is not on these machines and is not rebuilt):
// plain holders of what the plug-in sets; enums that it only casts integers to stay empty.
using System.Collections;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public abstract class Part : ModelObject
    {
        public enum CastUnitTypeEnum { }

        internal Assembly assembly;
        Phase phase = new Phase();

        public string Name { get; set; }
        public string Class { get; set; }
        public string Finish { get; set; }
        public Profile Profile { get; set; } = new Profile();
        public Material Material { get; set; } = new Material();
        public Position Position { get; set; } = new Position();
        public NumberingSeries PartNumber { get; set; } = new NumberingSeries();
        public NumberingSeries AssemblyNumber { get; set; } = new NumberingSeries();
        public DeformingData DeformingData { get; set; } = new DeformingData();
        public CastUnitTypeEnum CastUnitType { get; set; }

        // An inserted part is the main part of an assembly of its own.
        public override bool Insert()
        {
            if (!base.Insert())
                return false;
            assembly = new Assembly(this);
            return true;
        }

        public Assembly GetAssembly() => assembly;

        public bool SetPhase(Phase phase)
        {
            this.phase = phase;
            return true;
        }

        public bool GetPhase(out Phase phase)
        {
            phase = this.phase;
            return true;
        }
    }

    public class Beam : Part
    {
        public enum BeamTypeEnum { BEAM }

        public Point StartPoint { get; set; } = new Point();
        public Point EndPoint { get; set; } = new Point();
        public Offset StartPointOffset { get; set; } = new Offset();
        public Offset EndPointOffset { get; set; } = new Offset();

        public Beam() { }
        /// <summary>
        /// The type argument is ignored here. In Tekla this constructor sets the beam's Type.
        /// </summary>
        public Beam(BeamTypeEnum type) { }

        // The host refuses a beam of zero length.
        public override bool Insert() =>
            (StartPoint.X != EndPoint.X || StartPoint.Y != EndPoint.Y || StartPoint.Z != EndPoint.Z) && base.Insert();
    }

    public class PolyBeam : Part
    {
        public Contour Contour { get; set; } = new Contour();

        public void AddContourPoint(ContourPoint point) => Contour.ContourPoints.Add(point);
    }

    public class ContourPlate : Part
    {
        public Contour Contour { get; set; } = new Contour();

        public void AddContourPoint(ContourPoint point) => Contour.ContourPoints.Add(point);
    }

    public class Contour
    {
        public ArrayList ContourPoints { get; set; } = new ArrayList();
    }

    public class ContourPoint : Point
    {
        public Chamfer Chamfer { get; set; } = new Chamfer();
    }

    public class Chamfer
    {
        public enum ChamferTypeEnum { }

        public ChamferTypeEnum Type { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double DZ1 { get; set; }
        public double DZ2 { get; set; }
    }

    public class Profile
    {
        public string ProfileString { get; set; }
    }

    public class Material
    {
        public string MaterialString { get; set; }
    }

    public class Position
    {
        /// <summary>
        /// Only MIDDLE is named here. Tekla's depth and plane enums also name the other sides, and
        /// other integers are kept as cast.
        /// </summary>
        public enum DepthEnum { MIDDLE }
        public enum PlaneEnum { MIDDLE }
        public enum RotationEnum { }

        public DepthEnum Depth { get; set; }
        public double DepthOffset { get; set; }
        public PlaneEnum Plane { get; set; }
        public double PlaneOffset { get; set; }
        public RotationEnum Rotation { get; set; }
        public double RotationOffset { get; set; }
    }

    public class NumberingSeries
    {
        public string Prefix { get; set; }
        public int StartNumber { get; set; }
    }

    public class DeformingData
    {
        public double Angle { get; set; }
        public double Angle2 { get; set; }
        public double Cambering { get; set; }
        public double Shortening { get; set; }
    }

    public class Offset
    {
        public double Dx { get; set; }
        public double Dy { get; set; }
        public double Dz { get; set; }
    }

    public class Phase
    {
        public int PhaseNumber { get; set; }

        public Phase() { }
        public Phase(int phase_number) { PhaseNumber = phase_number; }
    }
}
