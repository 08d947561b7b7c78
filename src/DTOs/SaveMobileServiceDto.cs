/*
 * Defines an immutable data carrier that bundles five string fields with a long series of integer
 * fields. It has no validation or behaviour, so any checks on these values must happen in the code
 * that builds or reads it.
 */
namespace Ixdezo.Api.DTOs;

/// <summary>
/// As a positional record, each parameter becomes an init-only property, and equality compares
/// every field, so two instances with identical strings and integers are equal. Nothing here
/// rejects negative integers or null strings. Adding, removing or reordering parameters changes the
/// generated constructor and Deconstruct signatures, so every positional call site must change with
/// it.
/// </summary>
public record SaveMobileServiceDto(
    string RehabType, string MobilityRestrictionDegree, string MovesUsing, string ClinicAttachment, string ServicesLast2Years,
    int Physiotherapy, int LaserTherapy, int MagnetoTherapy, int LightTherapy, int ElectroTherapy, int Darsonvalization,
    int Phonophoresis, int MechanoTherapy, int KinesoTherapy, int HydrokinesoTherapy, int PsychoTherapy, int KinesioTaping,
    int BiofeedbackTherapy, int TherapeuticExercise, int TherapeuticMassage, int ManualMassage, int LymphaticDrainageMassage,
    int Reflexotherapy, int SpeechTherapyTotal, int SpeechTherapyExam, int SpeechTherapyLesson, int SpeechTherapyMassage,
    int Observation, int HealthChangeAssessment, int LeisureSkillsTraining, int SocioculturalParticipation, int LiteratureProvision,
    int CultureVisitAssistance, int LeisureProgramsDevelopment, int CapabilitiesDiagnosticsEcg, int CapabilitiesDiagnostics,
    int SocioPedagogicalDiagnostics, int SelfCareSkillsRestoration, int SocialEnvironmentConsulting, int PedagogicalEducation,
    int SocioPedagogicalPatronage, int PsychologicalConsulting, int PsychologicalDiagnostics, int PsychologicalCorrection,
    int PsychotherapeuticHelp, int PsychologicalPrevention, int SocioPsychologicalTraining, int SocioPsychologicalPatronage,
    int ServicesIntroduction, int ClothingRepair, int Macrame, int Knitting, int Embroidery, int DrawingBasics, int PaintingBasics,
    int Plasticineography, int Applique, int Sewing, int Beadwork, int FeltingWool, int LaborTherapy, int PedagogicalCorrection,
    int CorrectionalEducation, int VocationalInforming, int VocationalConsulting, int VocationalTraining, int IndustrialAdaptation,
    int GreenWorkshop, int SoapMaking, int CreativeWorkshop, int ComputerLiteracy
);
