// A stand-in for Revit's API, not Revit: points, lines, detail curves, text notes, filled regions and colours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
    }

    public class Line : Curve
    {
        private readonly XYZ[] _ends;

        private Line(XYZ endpoint1, XYZ endpoint2)
        {
            _ends = new[] { endpoint1, endpoint2 };
        }

        /// <summary>A bound line between two points, which must not coincide.</summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double dx = endpoint2.X - endpoint1.X, dy = endpoint2.Y - endpoint1.Y, dz = endpoint2.Z - endpoint1.Z;
            // Only points closer than 1e-9 are refused. Revit refuses any line shorter than its
            // short-curve tolerance, so short lines pass here that Revit rejects.
            if (Math.Sqrt(dx * dx + dy * dy + dz * dz) < 1e-9) throw new ArgumentException("The points are too close to make a line.");
            return new Line(endpoint1, endpoint2);
        }

        public override XYZ GetEndPoint(int index) => _ends[index];
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public void Append(Curve curve)
        {
            _curves.Add(curve);
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DetailCurve : Element
    {
        public Curve GeometryCurve { get; internal set; }
    }

    public enum HorizontalTextAlignment
    {
        Left,
        Center,
        Right
    }

    public class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId)
        {
            TypeId = typeId;
        }

        public ElementId TypeId { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
    }

    public class TextNote : Element
    {
        private ElementId _typeId;

        public string Text { get; private set; }
        public XYZ Coord { get; private set; }
        public HorizontalTextAlignment HorizontalAlignment { get; private set; }

        public ElementId GetTypeId() => _typeId;

        /// <summary>A note drawn in the view; its text size is a parameter of its type, not of the note.</summary>
        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            document.RequireTransaction();
            if (string.IsNullOrEmpty(text)) throw new ArgumentException("The text is empty.", nameof(text));
            // The type id is not checked here, unlike Revit, which throws for an id that is not a
            // text note type.
            var note = new TextNote { Text = text, Coord = position, HorizontalAlignment = options.HorizontalAlignment, _typeId = options.TypeId, OwnerViewId = viewId };
            return document.Add(note);
        }
    }

    public class FilledRegion : Element
    {
        private ElementId _typeId;
        private List<CurveLoop> _boundaries;

        public ElementId GetTypeId() => _typeId;
        public IList<CurveLoop> GetBoundaries() => _boundaries.ToList();

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            document.RequireTransaction();
            if (!(document.GetElement(typeId) is FilledRegionType)) throw new ArgumentException("The id is not of a filled region type.", nameof(typeId));
            return document.Add(new FilledRegion { _typeId = typeId, _boundaries = boundaries.ToList(), OwnerViewId = viewId });
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }
}
