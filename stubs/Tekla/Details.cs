// Stand-in for the host's bolts, welds, fittings, cuts and boolean parts (Tekla Structures is not on
// these machines and is not rebuilt): plain holders of what the plug-in sets, refused on Insert
// where the host would refuse them for a missing reference.
using System.Collections;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public abstract class BoltGroup : ModelObject
    {
        /// <summary>
        /// These enums have no members here, unlike Tekla, where they name bolt, hole, slot and
        /// thread kinds. An integer cast to them is kept as it is.
        /// </summary>
        public enum BoltTypeEnum { }
        public enum BoltHoleTypeEnum { }
        public enum BoltRotateSlotsEnum { }
        public enum BoltThreadInMaterialEnum { }

        public Part PartToBoltTo { get; set; }
        public Part PartToBeBolted { get; set; }
        public ArrayList OtherPartsToBolt { get; set; } = new ArrayList();
        public List<double> DistancesX { get; } = new List<double>();
        public List<double> DistancesY { get; } = new List<double>();

        public bool Bolt { get; set; }
        public double BoltSize { get; set; }
        public string BoltStandard { get; set; }
        public BoltTypeEnum BoltType { get; set; }
        public bool ConnectAssemblies { get; set; }
        public double CutLength { get; set; }
        public double ExtraLength { get; set; }
        public double Length { get; set; }
        public Point FirstPosition { get; set; } = new Point();
        public Point SecondPosition { get; set; } = new Point();
        public Offset StartPointOffset { get; set; } = new Offset();
        public Offset EndPointOffset { get; set; } = new Offset();
        public Position Position { get; set; } = new Position();
        public bool Hole1 { get; set; }
        public bool Hole2 { get; set; }
        public bool Hole3 { get; set; }
        public bool Hole4 { get; set; }
        public bool Hole5 { get; set; }
        public BoltHoleTypeEnum HoleType { get; set; }
        public bool Nut1 { get; set; }
        public bool Nut2 { get; set; }
        public BoltRotateSlotsEnum RotateSlots { get; set; }
        public double SlottedHoleX { get; set; }
        public double SlottedHoleY { get; set; }
        public BoltThreadInMaterialEnum ThreadInMaterial { get; set; }
        public double Tolerance { get; set; }
        public bool Washer1 { get; set; }
        public bool Washer2 { get; set; }
        public bool Washer3 { get; set; }

        public void AddBoltDistX(double distance) => DistancesX.Add(distance);

        public void AddBoltDistY(double distance) => DistancesY.Add(distance);

        protected override bool has_references() => PartToBoltTo != null;
    }

    public class BoltArray : BoltGroup
    {
    }

    public class BoltXYList : BoltGroup
    {
    }

    public abstract class BaseWeld : ModelObject
    {
        public enum WeldContourEnum { }
        public enum WeldElectrodeClassificationEnum { }
        public enum WeldFinishEnum { }
        public enum WeldIntermittentTypeEnum { }
        public enum WeldNDTInspectionEnum { }
        public enum WeldPlacementTypeEnum { }
        public enum WeldPreparationTypeEnum { }
        public enum WeldProcessTypeEnum { }
        public enum WeldTypeEnum { }

        public ModelObject MainObject { get; set; }
        public ModelObject SecondaryObject { get; set; }

        public double AngleAbove { get; set; }
        public double AngleBelow { get; set; }
        public bool AroundWeld { get; set; }
        public bool ConnectAssemblies { get; set; }
        public WeldContourEnum ContourAbove { get; set; }
        public WeldContourEnum ContourBelow { get; set; }
        public double EffectiveThroatAbove { get; set; }
        public double EffectiveThroatBelow { get; set; }
        public WeldElectrodeClassificationEnum ElectrodeClassification { get; set; }
        public double ElectrodeCoefficient { get; set; }
        public double ElectrodeStrength { get; set; }
        public WeldFinishEnum FinishAbove { get; set; }
        public WeldFinishEnum FinishBelow { get; set; }
        public int IncrementAmountAbove { get; set; }
        public int IncrementAmountBelow { get; set; }
        public WeldIntermittentTypeEnum IntermittentType { get; set; }
        public double LengthAbove { get; set; }
        public double LengthBelow { get; set; }
        public WeldNDTInspectionEnum NDTInspection { get; set; }
        public double PitchAbove { get; set; }
        public double PitchBelow { get; set; }
        public WeldPlacementTypeEnum Placement { get; set; }
        public string PrefixAboveLine { get; set; }
        public string PrefixBelowLine { get; set; }
        public WeldPreparationTypeEnum Preparation { get; set; }
        public WeldProcessTypeEnum ProcessType { get; set; }
        public string ReferenceText { get; set; }
        public double RootFaceAbove { get; set; }
        public double RootFaceBelow { get; set; }
        public double RootOpeningAbove { get; set; }
        public double RootOpeningBelow { get; set; }
        public bool ShopWeld { get; set; }
        public double SizeAbove { get; set; }
        public double SizeBelow { get; set; }
        public WeldTypeEnum TypeAbove { get; set; }
        public WeldTypeEnum TypeBelow { get; set; }
        public string WeldNumberPrefix { get; set; }

        protected override bool has_references() => MainObject != null;
    }

    public class Weld : BaseWeld
    {
        public enum WeldPositionEnum { }

        public Vector Direction { get; set; } = new Vector();
        public WeldPositionEnum Position { get; set; }
    }

    public class PolygonWeld : BaseWeld
    {
        public Polygon Polygon { get; set; } = new Polygon();
    }

    public class Polygon
    {
        public ArrayList Points { get; set; } = new ArrayList();
    }

    public class Plane
    {
        public Point Origin { get; set; } = new Point();
        public Vector AxisX { get; set; } = new Vector();
        public Vector AxisY { get; set; } = new Vector();
    }

    public class Fitting : ModelObject
    {
        public ModelObject Father { get; set; }
        public Plane Plane { get; set; } = new Plane();

        protected override bool has_references() => Father != null;
    }

    public class CutPlane : ModelObject
    {
        public ModelObject Father { get; set; }
        public Plane Plane { get; set; } = new Plane();

        protected override bool has_references() => Father != null;
    }

    public class BooleanPart : ModelObject
    {
        public enum BooleanTypeEnum { }

        public ModelObject Father { get; set; }
        public Part OperativePart { get; set; }
        public BooleanTypeEnum Type { get; set; }

        protected override bool has_references() => Father != null && OperativePart != null;
    }
}
