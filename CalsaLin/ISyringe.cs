namespace CalsaLin
{
    public interface ISyringe
    {
        #region Exposed Parameters
        string SyringeModelType { get; set; }
        double Volume { get; set; }
        decimal DisplayVolume { get; set; }
        double MaxVolume { get; set; }
        double DisplayMaxVolume { get; }
        double PressureRating { get; set; }
        /// <summary>
        /// EmptyHeight and FullHeight are in millimetres and GraphicHeight is in pixels. Together
        /// they map volume onto the drawn syringe.
        /// </summary>
        int EmptyHeight { get;  } // measured in millimeters from the syringe
        int FullHeight { get;  } // measured in millimeters from the syringe
        int GraphicHeight { get; set; } // the height of the graphic (in pixels)
        double PistonStroke { get; set; }
        double InnerDiameter { get; set; }
        /// <summary>
        /// Area relates piston stroke to dispensed volume.
        /// </summary>
        double Area { get; set; }
        #endregion



    }
}
