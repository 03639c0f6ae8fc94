/*
 * Defines three sharing levels: private, by link, or public.
 */
namespace GoogleDrive
{
    public enum PrivacyLevel
    {
        Private,
        Link,
        Public
    }
}
