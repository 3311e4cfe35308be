-- The tables and the scan function that SyreVex reads and writes.
CREATE TABLE username (username text PRIMARY KEY, password text NOT NULL, branchno text NOT NULL, finger char(1) NOT NULL DEFAULT 'N');
CREATE TABLE employee (empno text PRIMARY KEY, prefix text, empfname text, emplname text);
CREATE TABLE empbranchfinger (empno text NOT NULL REFERENCES employee, branchfinger text NOT NULL, PRIMARY KEY (empno, branchfinger));
CREATE TABLE employeefinger (empno text NOT NULL REFERENCES employee, handfinger text NOT NULL, fingername text NOT NULL, imagestring text NOT NULL, PRIMARY KEY (empno, handfinger, fingername));
CREATE TABLE emptimerecord (empno text NOT NULL REFERENCES employee, fingertime timestamptz NOT NULL DEFAULT now(), status text NOT NULL);

-- Records the scan time of an employee: (login user, branch, status, finger name, employee code).
CREATE FUNCTION sp_empfingerscan_py(p_user text, p_branch text, p_status text, p_finger text, p_empno text) RETURNS integer
LANGUAGE sql AS $$ INSERT INTO emptimerecord(empno, fingertime, status) VALUES (p_empno, now(), p_status) RETURNING 1 $$;
