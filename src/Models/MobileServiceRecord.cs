/*
 * A mobile service record for one contract, linked by ContractId with no navigation property. Five
 * text characteristics describe the case. A long run of int counters follows, one per service
 * type, each defaulting to 0 when a record is created. Totals across counters are not computed
 * here; every number is whatever was stored.
 */
namespace Ixdezo.Api.Models;

/// <summary>Выездное обслуживание по договору: характеристики и количество услуг.</summary>
public class MobileServiceRecord
{
    public int Id { get; set; }
    public int ContractId { get; set; }

    /// <summary>
    /// These five descriptive strings are non-null and default to empty text.
    /// </summary>
    public string RehabType { get; set; } = "";
    public string MobilityRestrictionDegree { get; set; } = "";
    public string MovesUsing { get; set; } = "";
    public string ClinicAttachment { get; set; } = "";
    /// <summary>
    /// Despite the name, this is text, not a count, so it can hold any wording.
    /// </summary>
    public string ServicesLast2Years { get; set; } = "";
    /// <summary>
    /// Every counter from here on is a plain int with no range check, so nothing in this class
    /// rejects negative or very large values.
    /// </summary>
    public int Physiotherapy { get; set; }
    public int LaserTherapy { get; set; }
    public int MagnetoTherapy { get; set; }
    public int LightTherapy { get; set; }
    public int ElectroTherapy { get; set; }
    public int Darsonvalization { get; set; }
    public int Phonophoresis { get; set; }
    public int MechanoTherapy { get; set; }
    public int KinesoTherapy { get; set; }
    public int HydrokinesoTherapy { get; set; }
    public int PsychoTherapy { get; set; }
    public int KinesioTaping { get; set; }
    public int BiofeedbackTherapy { get; set; }
    public int TherapeuticExercise { get; set; }
    public int TherapeuticMassage { get; set; }
    public int ManualMassage { get; set; }
    public int LymphaticDrainageMassage { get; set; }
    public int Reflexotherapy { get; set; }
    /// <summary>
    /// Stored separately from the exam, lesson and massage counts below; this class does not sum
    /// them into the total or check that they agree.
    /// </summary>
    public int SpeechTherapyTotal { get; set; }
    public int SpeechTherapyExam { get; set; }
    public int SpeechTherapyLesson { get; set; }
    public int SpeechTherapyMassage { get; set; }
    public int Observation { get; set; }
    public int HealthChangeAssessment { get; set; }
    public int LeisureSkillsTraining { get; set; }
    public int SocioculturalParticipation { get; set; }
    public int LiteratureProvision { get; set; }
    public int CultureVisitAssistance { get; set; }
    public int LeisureProgramsDevelopment { get; set; }
    /// <summary>
    /// The ECG variant is counted on its own and is not included in CapabilitiesDiagnostics.
    /// </summary>
    public int CapabilitiesDiagnosticsEcg { get; set; }
    public int CapabilitiesDiagnostics { get; set; }
    public int SocioPedagogicalDiagnostics { get; set; }
    public int SelfCareSkillsRestoration { get; set; }
    public int SocialEnvironmentConsulting { get; set; }
    public int PedagogicalEducation { get; set; }
    public int SocioPedagogicalPatronage { get; set; }
    public int PsychologicalConsulting { get; set; }
    public int PsychologicalDiagnostics { get; set; }
    public int PsychologicalCorrection { get; set; }
    public int PsychotherapeuticHelp { get; set; }
    public int PsychologicalPrevention { get; set; }
    public int SocioPsychologicalTraining { get; set; }
    public int SocioPsychologicalPatronage { get; set; }
    public int ServicesIntroduction { get; set; }
    public int ClothingRepair { get; set; }
    public int Macrame { get; set; }
    public int Knitting { get; set; }
    public int Embroidery { get; set; }
    public int DrawingBasics { get; set; }
    public int PaintingBasics { get; set; }
    public int Plasticineography { get; set; }
    public int Applique { get; set; }
    public int Sewing { get; set; }
    public int Beadwork { get; set; }
    public int FeltingWool { get; set; }
    public int LaborTherapy { get; set; }
    public int PedagogicalCorrection { get; set; }
    public int CorrectionalEducation { get; set; }
    public int VocationalInforming { get; set; }
    public int VocationalConsulting { get; set; }
    public int VocationalTraining { get; set; }
    public int IndustrialAdaptation { get; set; }
    public int GreenWorkshop { get; set; }
    public int SoapMaking { get; set; }
    public int CreativeWorkshop { get; set; }
    public int ComputerLiteracy { get; set; }
}
