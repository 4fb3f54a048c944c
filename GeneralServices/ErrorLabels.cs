/*
 * Holds the string constants used as error labels: three key names (errorType, errorCategory,
 * errorLocation) and values naming error kinds, grouped by the comments into component, network,
 * cache, database, UI and system categories.
 */
using System;

namespace GeneralServices
{
    public static class ErrorLabels
    {
        // Category
        public const string SYS_CMD = "systemCommanded";
        // Type
        public const string ERROR_TYPE = "errorType";
        public const string ERROR_CATEGORY = "errorCategory";
        public const string ERROR_LOCATION = "errorLocation";

        // CATEGORY COMPONENT
        public const string PUMP = "pumpError";
        public const string PRESSURE_SENSOR = "pressureSensorError";
        public const string TEMP_CTRL = "tempControllerError";
        public const string DENS_VISC = "densityViscosityError";
        public const string CAMERA = "cameraError";
        public const string VALVE = "valveError";
        public const string LIGHT = "lightError";
        public const string MICROSCOPE = "microscopeError";
        // CATEGORY NETWORK
        public const string NETWORK = "networkError";
        public const string API = "apiError";
        // CATEGORY CACHE
        public const string CACHE = "cacheError";
        // CATEGORY DATABASE
        public const string DATABASE = "databaseError";
        // CATEGORY UI
        public const string UI = "uiError";
        // CATEGORY SYSTEM
        public const string SYSTEM = "systemError";
        public const string RECIPE = "recipeError";
        /// <summary>
        /// The stored text is "imagefileError", with a lowercase f, so any comparison must use this
        /// exact spelling.
        /// </summary>
        public const string IMAGE_FILES = "imagefileError";
        /// <summary>
        /// Unlike the other kind values, this one has no "Error" suffix.
        /// </summary>
        public const string DEPRECATED = "deprecated";
    }
}
