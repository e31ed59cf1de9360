namespace Zenrilin.Specification
{
    /// <remarks>Instances are shared between ASP.NET and Dart; be sure to apply obfuscation that matches Dart properties after changing this.</remarks>
    public class Logo
    {
        /// <summary>
        /// Data URL version of the uploaded logo image.  When null, is inherited from project.
        /// </summary>
        public string ImageData { get; set; }
    }
}
