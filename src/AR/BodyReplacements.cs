using ModelReplacement;
using UnityEngine;

namespace AR
{
    /// <summary>
    /// The plug-in's asset bundle, shipped inside the assembly and loaded on first use; the models are
    /// looked up in it by the names EmotionController.allowedModelNames expects.
    /// </summary>
    internal static class SuitAssets
    {
        private static AssetBundle _bundle;

        public static GameObject LoadModel(string modelName)
        {
            if (_bundle == null)
            {
                _bundle = AssetBundle.LoadFromStream(typeof(SuitAssets).Assembly.GetManifestResourceStream("suits.bundle"));
            }
            return _bundle.LoadAsset<GameObject>(modelName);
        }
    }

    public class WANDERER : BodyReplacementBase
    {
        protected override GameObject LoadAssetsAndReturnModel() => SuitAssets.LoadModel("Wanderer");
    }

    public class FARUZAN : BodyReplacementBase
    {
        protected override GameObject LoadAssetsAndReturnModel() => SuitAssets.LoadModel("Faruzan");
    }

    public class LAYLA : BodyReplacementBase
    {
        protected override GameObject LoadAssetsAndReturnModel() => SuitAssets.LoadModel("Layla");
    }

    public class DORI : BodyReplacementBase
    {
        protected override GameObject LoadAssetsAndReturnModel() => SuitAssets.LoadModel("Dori");
    }
}
