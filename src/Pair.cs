/// <summary>
/// A pair of values, hashed from both the same way on every run.
/// </summary>
public struct Pair<A, B>
{
    public A a;
    public B b;

    public Pair(A a, B b)
    {
        this.a = a;
        this.b = b;
    }

    public override int GetHashCode()
    {
        unchecked
        {
            return a.GetHashCode() * 486187739 + b.GetHashCode();
        }
    }
}
