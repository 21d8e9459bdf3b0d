// Stand-in for the AWSSDK.Rekognition package (not served here): the request, response and
// model types of Amazon.Rekognition.Model that the app uses, in the 3.7 shape (plain float and
// bool values, collections that start empty). See AmazonRekognitionClient.cs for the client.
using Amazon.Runtime;
using System.Collections.Generic;
using System.IO;

namespace Amazon.Rekognition.Model
{
    public class Image
    {
        public MemoryStream Bytes { get; set; }
    }

    /// <summary>
    /// Only the string constructor is kept here, whereas the SDK's QualityFilter also has named
    /// values such as AUTO and NONE and an implicit conversion from string.
    /// </summary>
    public class QualityFilter : ConstantClass
    {
        public QualityFilter(string value) : base(value) { }
    }

    public class BoundingBox
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public class Pose
    {
        public float Pitch { get; set; }
        public float Roll { get; set; }
        public float Yaw { get; set; }
    }

    public class EyeDirection
    {
        public float Pitch { get; set; }
        public float Yaw { get; set; }
        public float Confidence { get; set; }
    }

    public class EyeOpen
    {
        public bool Value { get; set; }
        public float Confidence { get; set; }
    }

    public class MouthOpen
    {
        public bool Value { get; set; }
        public float Confidence { get; set; }
    }

    public class Smile
    {
        public bool Value { get; set; }
        public float Confidence { get; set; }
    }

    public class FaceOccluded
    {
        public bool Value { get; set; }
        public float Confidence { get; set; }
    }

    /// <summary>
    /// Only these attributes exist in this stub, whereas the SDK's FaceDetail also carries age
    /// range, gender, emotions, landmarks, quality and other attributes.
    /// </summary>
    public class FaceDetail
    {
        public BoundingBox BoundingBox { get; set; }
        public float Confidence { get; set; }
        public Pose Pose { get; set; }
        public EyeDirection EyeDirection { get; set; }
        public EyeOpen EyesOpen { get; set; }
        public MouthOpen MouthOpen { get; set; }
        public Smile Smile { get; set; }
        public FaceOccluded FaceOccluded { get; set; }
    }

    public class Face
    {
        public string FaceId { get; set; }
        public string ExternalImageId { get; set; }
        public BoundingBox BoundingBox { get; set; }
        public float Confidence { get; set; }
    }

    public class FaceMatch
    {
        public Face Face { get; set; }
        public float Similarity { get; set; }
    }

    public class CompareFacesMatch
    {
        public float Similarity { get; set; }
    }

    public class LabelAlias
    {
        public string Name { get; set; }
    }

    public class Label
    {
        public string Name { get; set; }
        public float Confidence { get; set; }
        public List<LabelAlias> Aliases { get; set; } = new List<LabelAlias>();
    }

    public class GeneralLabelsSettings
    {
        public List<string> LabelCategoryInclusionFilters { get; set; } = new List<string>();
        public List<string> LabelCategoryExclusionFilters { get; set; } = new List<string>();
    }

    public class DetectLabelsSettings
    {
        public GeneralLabelsSettings GeneralLabels { get; set; }
    }

    public class DetectFacesRequest : AmazonWebServiceRequest
    {
        public List<string> Attributes { get; set; } = new List<string>();
        public Image Image { get; set; }
    }

    public class DetectFacesResponse : AmazonWebServiceResponse
    {
        public List<FaceDetail> FaceDetails { get; set; } = new List<FaceDetail>();
    }

    public class DetectLabelsRequest : AmazonWebServiceRequest
    {
        public Image Image { get; set; }
        public int MaxLabels { get; set; }
        public float MinConfidence { get; set; }
        public List<string> Features { get; set; } = new List<string>();
        public DetectLabelsSettings Settings { get; set; }
    }

    public class DetectLabelsResponse : AmazonWebServiceResponse
    {
        public List<Label> Labels { get; set; } = new List<Label>();
    }

    public class CompareFacesRequest : AmazonWebServiceRequest
    {
        public float SimilarityThreshold { get; set; }
        public Image SourceImage { get; set; }
        public Image TargetImage { get; set; }
        public QualityFilter QualityFilter { get; set; }
    }

    public class CompareFacesResponse : AmazonWebServiceResponse
    {
        public List<CompareFacesMatch> FaceMatches { get; set; } = new List<CompareFacesMatch>();
    }

    public class CreateCollectionRequest : AmazonWebServiceRequest
    {
        public string CollectionId { get; set; }
    }

    /// <summary>
    /// Empty in this stub, whereas the SDK's response also returns the new collection's ARN, status
    /// code and face model version.
    /// </summary>
    public class CreateCollectionResponse : AmazonWebServiceResponse { }

    public class DeleteCollectionRequest : AmazonWebServiceRequest
    {
        public string CollectionId { get; set; }
    }

    public class DeleteCollectionResponse : AmazonWebServiceResponse { }

    public class DescribeCollectionRequest : AmazonWebServiceRequest
    {
        public string CollectionId { get; set; }
    }

    public class DescribeCollectionResponse : AmazonWebServiceResponse
    {
        public long FaceCount { get; set; }
    }

    public class IndexFacesRequest : AmazonWebServiceRequest
    {
        public Image Image { get; set; }
        public string CollectionId { get; set; }
        public string ExternalImageId { get; set; }
        public List<string> DetectionAttributes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Empty here, whereas the SDK's IndexFacesResponse returns the indexed face records and the
    /// faces it did not index.
    /// </summary>
    public class IndexFacesResponse : AmazonWebServiceResponse { }

    public class SearchFacesByImageRequest : AmazonWebServiceRequest
    {
        public string CollectionId { get; set; }
        public Image Image { get; set; }
        public float FaceMatchThreshold { get; set; }
        public int MaxFaces { get; set; }
        public QualityFilter QualityFilter { get; set; }
    }

    public class SearchFacesByImageResponse : AmazonWebServiceResponse
    {
        public List<FaceMatch> FaceMatches { get; set; } = new List<FaceMatch>();
    }

    public class ListFacesRequest : AmazonWebServiceRequest
    {
        public string CollectionId { get; set; }
        public int MaxResults { get; set; }
        public string NextToken { get; set; }
    }

    public class ListFacesResponse : AmazonWebServiceResponse
    {
        public List<Face> Faces { get; set; } = new List<Face>();
        public string NextToken { get; set; }
    }
}
