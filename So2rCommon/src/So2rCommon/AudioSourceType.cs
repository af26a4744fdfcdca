/*
 * Three source kinds; any other saved number fails loading.
 */
namespace So2rCommon
{
    public enum AudioSourceType
    {
        Local,
        Network,
        StereoSplit
    }
}
